/*
 * Page type used by MyEchoMenuManager, with no fields beyond MenuPage.
 */
namespace Echo
{
	public class MyEchoMenuPage : MenuPage
	{
	}
}
