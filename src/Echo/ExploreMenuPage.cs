/*
 * Page type for ExploreMenuManager, adding nothing to the MenuPage settings.
 */
namespace Echo
{
	public class ExploreMenuPage : MenuPage
	{
	}
}
