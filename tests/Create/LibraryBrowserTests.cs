using System.Linq;
using Echo.Create.UI;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class LibraryBrowserTests : CreateEditorTestBase
    {
        private static string[] ShownRows<T>(CreateLibraryBrowser browser) where T : UnityEngine.Component
        {
            return browser.GetComponentsInChildren<T>()
                .OrderBy(row => row.transform.GetSiblingIndex())
                .Select(row => row.GetComponentInChildren<TMP_Text>().text)
                .ToArray();
        }

        [Fact]
        public void TheBrowserOpensTheScenarioModelsGroupsAndSearchesTheirInteractables()
        {
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(SIMULATION, withLibrary: true);
            CreateLibraryBrowser browser = UnityEngine.Object.FindObjectOfType<CreateLibraryUIManager>().Browser;

            editor.OpenBrowserPage(true);
            Assert.Equal(new[] { "Scenario Tools", "Bedside equipment" }, ShownRows<InteractableGroupListEntry>(browser));

            browser.GetComponentsInChildren<InteractableGroupListEntry>()
                .First(row => row.EntryData.name == "Bedside equipment")
                .GetComponent<Button>().onClick.Invoke();
            Assert.Equal(new[] { "Infusion pump", "Patient monitor" }, ShownRows<DraggableLibraryListEntry>(browser));

            browser.SortAndEnableItemsFromSearchQuery("monitr");
            Assert.Equal(new[] { "Patient monitor" }, ShownRows<DraggableLibraryListEntry>(browser));
        }
    }
}
