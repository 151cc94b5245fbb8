/*
 * Menu manager typed to CreateMenuPage, adding nothing to the generic base.
 */
namespace Echo
{
	public class CreateMenuManager : MenuManager<CreateMenuPage>
	{
	}
}
