/*
 * Switches the side pages of the create library UI. Opening a character, interactable or relation
 * link page hides the no-selection page and the browser, and opening the browser hides the
 * interactable page. It also keeps the list of loaded interactable groups that the browser filters
 * per scenario. OpenBrowserPage reloads that list before asking the browser to rebuild, because
 * the browser reads it through GetInteractableGroupEntriesForScenario.
 */
using System.Collections.Generic;
using System.Linq;
using Echo;
using Echo.Scenario;
using UnityEngine;

namespace Echo.Create.UI
{
    public class CreateLibraryUIManager : MonoBehaviour
    {
        [Header("Pages")]
        [SerializeField] private GameObject _noSelectionPage;
        [SerializeField] public CreateLibraryBrowser _browser;
        [SerializeField] public CreateInteractableInformationPage _InteractablePage;
        [SerializeField] private CreateCharacterInformationPage _characterPage;
        [SerializeField] private RelationLinkInformationPage _relationLinkPage;

        public CreateLibraryBrowser Browser => _browser;
        public CreateInteractableInformationPage InteractablePage => _InteractablePage;
        public RelationLinkInformationPage RelationLinkPage => _relationLinkPage;

        /// <summary>
        /// Filled by ReloadInteractableGroupEntries with one folder entry per loaded group.
        /// </summary>
        public readonly List<InteractableGroupEntry> interactableGroupEntries = new List<InteractableGroupEntry>();

        public void OpenRelationLinkInformationPage(bool selected)
        {
            // The no-selection page is shown exactly when no page is selected.
            _noSelectionPage.SetActive(!selected);
            _relationLinkPage.gameObject.SetActive(selected);
            if (selected)
            {
                _relationLinkPage.Initialize();
            }
            // The browser is hidden only when a page opens; closing this page leaves the browser
            // as it is.
            if (_browser.gameObject.activeInHierarchy == true && selected == true)
            {
                _browser.gameObject.SetActive(false);
            }
        }

        public void OpenCharacterInformationPage(bool selected)
        {
            _noSelectionPage.SetActive(!selected);
            _characterPage.gameObject.SetActive(selected);
            if (selected)
            {
                _characterPage.Initialize();
            }

            if (_browser.gameObject.activeInHierarchy == true && selected == true)
            {
                _browser.gameObject.SetActive(false);
            }
        }

        public void OpenInteractableInformationPage(bool selected)
        {
            _noSelectionPage.SetActive(!selected);
            _InteractablePage.gameObject.SetActive(selected);
            if (selected)
            {
                _InteractablePage.Initialize();
            }
            
            if (_browser.gameObject.activeInHierarchy == true && selected == true)
            {
                _browser.gameObject.SetActive(false);
            }
        }

        public void OpenBrowserPage(bool selected)
        {
            _noSelectionPage.SetActive(!selected);
            // Only the interactable page is closed when the browser opens; the character and
            // relation link pages are not touched here.
            if (_InteractablePage.gameObject.activeInHierarchy == true && selected == true)
            {
                _InteractablePage.gameObject.SetActive(false);
            }
            _browser.gameObject.SetActive(selected);

            // Runs even when the browser is being closed, so the group list is refreshed on every
            // call.
            ReloadInteractableGroupEntries();
            _browser.InitializeInteractableGroupEntries();
        }

        public InteractableGroupEntry[] GetInteractableGroupEntriesForScenario(ScenarioData scenarioData)
        {
            var createDatas = EchoCreate.interactables.GetLoadedCreationData();
            var identifiers = InteractableUtility.ToModelIdentifierGroup(EchoCreate.interactables.GetLoadedInteractables(), createDatas);

            // The HashSet keeps each group once, even when many interactables share its id; the
            // browser sorts the result afterwards.
            var output = new HashSet<InteractableGroupEntry>();
            foreach (var groupEntry in interactableGroupEntries)
            {
                foreach (var (modelIdentifier, groupId) in identifiers)
                {
                    // Same model identifier rule as the browser's entry filter: an empty
                    // identifier matches any scenario.
                    if (string.IsNullOrEmpty(modelIdentifier) || modelIdentifier == scenarioData.modelIdentifier)
                    {
                        if (groupEntry.data.id == groupId)
                        {
                            output.Add(groupEntry);
                        }
                    }
                }
            }

            return output.ToArray();
        }

        private void ReloadInteractableGroupEntries()
        {
            interactableGroupEntries.Clear();
            foreach (var group in EchoCreate.interactables.GetLoadedInteractableGroups())
            {
                var cachedG = group;
                // Every loaded group is marked as a folder.
                interactableGroupEntries.Add(new InteractableGroupEntry
                {
                    name = cachedG.groupContent.name,
                    isFolder = true,
                    data = cachedG
                });
            }
        }
    }
}
