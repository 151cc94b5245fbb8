/*
 * Page type for the create menu, with no fields beyond MenuPage.
 */
namespace Echo
{
	public class CreateMenuPage : MenuPage
	{
	}
}
