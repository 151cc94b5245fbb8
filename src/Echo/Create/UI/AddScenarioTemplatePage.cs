/*
 * Builds the template choice list of the add scenario wizard. On each enable it destroys the old
 * rows and creates one toggle row for each template whose model identifier matches the wizard's
 * selected model. It then pads the list with empty rows up to fullListCount and sorts it again
 * using the last sort mode. A fixed no-template entry joins the same ToggleGroup as the rows and
 * is switched on a frame later when the wizard has no template yet. Row heights are computed a
 * frame after filling and again whenever the rect changes size.
 */
using System;
using System.Collections.Generic;
using OpenUtility.DelayedExecution;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Contains behaviour that corresponds to the template select page of the add scenario wizard.
    /// </summary>
    public class AddScenarioTemplatePage : MonoBehaviour, IScenarioListEntryManager
    {
        #region Fields
        
        /// <summary>
        /// Prefab created under the scroll view content for each matching template; it must carry a
        /// ScenarioBrowserEntryBase component.
        /// </summary>
        [Header("Scenario Scrollview")]
        [SerializeField]
        private GameObject scenarioListEntryObject;

        /// <summary>
        /// Prefab for padding rows; it must carry an EmptyScenarioListEntry component.
        /// </summary>
        [SerializeField]
        private GameObject emptyScenarioListEntryObject;

        [SerializeField]
        private ScrollRect scenarioScrollview;

        /// <summary>
        /// Number of row slots the list is laid out for. With 12 slots and 5 templates, 7 empty
        /// rows are added; with 12 or more templates, none are added.
        /// </summary>
        [SerializeField]
        private int fullListCount = 12;

        /// <summary>
        /// Set up once in Awake and not rebuilt by FillTemplateList.
        /// </summary>
        [Header("No template list entry")]
        [SerializeField]
        private ScenarioBrowserEntryBase _noTemplateListEntry;

        /// <summary>
        /// Found on a parent in Awake, so this page must sit under the wizard in the hierarchy.
        /// </summary>
        private AddScenarioWizard _wizard;
        private ToggleGroup _toggleGroup;
        /// <summary>
        /// Kept across disable and enable, so each refill is sorted the same way the user last
        /// chose; title order at first.
        /// </summary>
        private ScenarioListSortMode _currentTemplateSortMode = ScenarioListSortMode.TITLE;
        private readonly List<ScenarioBrowserEntryBase> _templateListEntryObjectsList = new();
        private readonly List<EmptyScenarioListEntry> _emptyTemplateListEntryObjectsList = new();

        /// <summary>
        /// Overwritten by CalculateScenarioListEntryHeight once the layout has a size.
        /// </summary>
        private float _templateListEntryHeight = 64f;

        #endregion

        #region Methods

        /// <summary>
        /// Runs before the first OnEnable, so the toggle group and wizard exist before
        /// FillTemplateList uses them.
        /// </summary>
        private void Awake()
        {
            _toggleGroup = GetComponent<ToggleGroup>();
            _wizard = GetComponentInParent<AddScenarioWizard>();
            SetNoTemplateOptionData();
        }

        private void OnEnable()
        {
            FillTemplateList();

            // If no template is set, focus the no template entry.
            string templateIdentifier = _wizard.Data.templateIdentifier;

            // An empty identifier or the marker string means no template is chosen yet; the
            // no-template toggle is switched on in the next frame, not right away.
            if (string.IsNullOrEmpty(templateIdentifier) || templateIdentifier == "[NO TEMPLATE]")
            {
                Execute.NextFrame(SelectNoTemplateListEntry);
            }
        }

        /// <summary>
        /// Set the simulation entry list entry data so we have a no template option.
        /// </summary>
        private void SetNoTemplateOptionData()
        {
            // Gives the fixed entry the shared empty template data and the templates type, and
            // adds it to the page's toggle group alongside the template rows.
            _noTemplateListEntry.SetScenarioEntryData(ScenarioEntry.EmptyTemplateEntry);
            _noTemplateListEntry.SetScenarioEntryType(ScenarioListFilterType.TEMPLATES);
            _noTemplateListEntry.scenarioEntryToggle.group = _toggleGroup;
        }

        /// <summary>
        /// Selects the no template list entry.
        /// </summary>
        private void SelectNoTemplateListEntry()
        {
            _noTemplateListEntry.scenarioEntryToggle.isOn = true;
        }

        private void FillTemplateList()
        {
            // Old rows are destroyed first, so rows do not pile up across repeated enables.
            ClearScenarioList();

            // Only take simulation scenarios that match the selected model.
            string modelIdentifier = _wizard.Data.modelIdentifier;

            List<ScenarioEntry> templateScenarioList = new();

            foreach (ScenarioEntry scenarioEntry in _wizard.scenarioBrowserManager.templateScenarioEntryList)
            {
                // Keeps only templates whose model identifier is exactly the same string as the
                // wizard's selected model.
                if (scenarioEntry.data.modelIdentifier != modelIdentifier)
                    continue;

                templateScenarioList.Add(scenarioEntry);
            }

            CreateScenarioListEntries(templateScenarioList);
            
            // Apply the previous sorting style.
            SortScenarioListByCurrentMode();

            // Heights are set one frame after the new rows are created.
            Execute.NextFrame(CalculateScenarioListEntryHeight);
        }

        private void CreateScenarioListEntries(List<ScenarioEntry> entries)
        {
            // Create scenario list entries
            foreach (ScenarioEntry scenarioEntry in entries)
            {
                GameObject listEntryObject = Instantiate(scenarioListEntryObject, scenarioScrollview.content);
                ScenarioBrowserEntryBase listEntry = listEntryObject.GetComponent<ScenarioBrowserEntryBase>();
                listEntry.scenarioEntryToggle.group = _toggleGroup;
                listEntry.SetScenarioEntryData(scenarioEntry);
                listEntry.SetScenarioEntryType(ScenarioListFilterType.TEMPLATES);
                _templateListEntryObjectsList.Add(listEntry);
            }

            // Padding is based on the number of real rows just created.
            CreateEmptyScenarioListEntries(entries.Count);
        }

        private void CreateEmptyScenarioListEntries(int scenarioListEntryCount)
        {
            // When scenarioListEntryCount is at or above fullListCount, the loop body never runs.
            for (int i = 0; i < fullListCount - scenarioListEntryCount; i++)
            {
                GameObject listEntryObject = Instantiate(emptyScenarioListEntryObject, scenarioScrollview.content);
                EmptyScenarioListEntry emptyListEntry = listEntryObject.GetComponent<EmptyScenarioListEntry>();
                    
                // Each padding row is styled from the count of real rows and its own index among
                // the padding rows.
                emptyListEntry.SetStyleFromListIndex(scenarioListEntryCount, i, true);
                _emptyTemplateListEntryObjectsList.Add(emptyListEntry);
            }
        }

        private void ClearScenarioList()
        {
            _templateListEntryObjectsList.Clear();
            _emptyTemplateListEntryObjectsList.Clear();

            // Unity's Destroy takes effect at the end of the frame, so childCount and GetChild(i)
            // stay stable and the forward loop reaches every child.
            for (int i = 0; i < scenarioScrollview.content.childCount; i++)
                Destroy(scenarioScrollview.content.GetChild(i).gameObject);
        }

        /// <summary>
        /// Sorts the loaded scenario entries based on the current sorting mode. This keeps in save between enable-disable of the object.
        /// </summary>
        public void SortScenarioListByCurrentMode()
        {
            Debug.Log("Sorting scenario list");
            // Any mode other than the three listed leaves the order unchanged.
            switch (_currentTemplateSortMode)
            {
                default:
                    return;
                case ScenarioListSortMode.TITLE:
                    SortScenarioListByTitle(true);
                    break;
                case ScenarioListSortMode.MODEL:
                    SortScenarioListByModel(true);
                    break;
                case ScenarioListSortMode.DATE:
                    SortScenarioListByDate(true);
                    break;
            }
        }

        /// <summary>
        /// A false argument does nothing, so only a call with true changes the stored mode and the
        /// order.
        /// </summary>
        public void SortScenarioListByTitle(bool selected)
        {
            if (!selected)
                return;

            _currentTemplateSortMode = ScenarioListSortMode.TITLE;

            // string.CompareTo compares by current culture rules, not raw character codes.
            _templateListEntryObjectsList.Sort((a, b) => 
                a.scenarioEntryData.data.scenarioContent.meta.title.CompareTo(b.scenarioEntryData.data.scenarioContent.meta.title));

            UpdateScenarioList();
        }

        /// <summary>
        /// Sorts the entries by model name, and by title for entries with the same model.
        /// </summary>
        public void SortScenarioListByModel(bool selected)
        {
            if (!selected)
                return;

            _currentTemplateSortMode = ScenarioListSortMode.MODEL;

            // Models are compared first and titles only break ties. For example, with models B, A,
            // A the two A rows come first, ordered by title.
            _templateListEntryObjectsList.Sort((a, b) =>
            {
                int modelCompare = a.scenarioEntryData.modelName.CompareTo(b.scenarioEntryData.modelName);
                if (modelCompare == 0)
                {
                    // If two scenarios have the same model, compare by title
                    return a.scenarioEntryData.data.scenarioContent.meta.title.CompareTo(b.scenarioEntryData.data.scenarioContent.meta.title);
                }

                return modelCompare;
            });

            UpdateScenarioList();
        }

        public void SortScenarioListByDate(bool selected)
        {
            if (!selected)
                return;

            _currentTemplateSortMode = ScenarioListSortMode.DATE;

            // Sorts oldest first, because DateTime.Compare is negative when the first date is
            // earlier.
            _templateListEntryObjectsList.Sort((obj1, obj2) =>
            {
                try
                {
                    // Parse the date strings to DateTime objects with the specified format
                    DateTime date1 = DateTime.ParseExact(obj1.scenarioEntryData.date, "dd-MM-yyyy HH:mm",
                        null);
                    DateTime date2 = DateTime.ParseExact(obj2.scenarioEntryData.date, "dd-MM-yyyy HH:mm",
                        null);

                    // Compare the DateTime objects
                    return DateTime.Compare(date1, date2);
                }
                catch (FormatException e)
                {
                    // A date string that does not match the day-month-year hours:minutes format is
                    // logged, then rethrown, which abandons the sort, so UpdateScenarioList is not
                    // reached.
                    Debug.LogError($"Error parsing date string: {e.Message}");

                    throw;
                }
            });

            UpdateScenarioList();
        }

        private void UpdateScenarioList()
        {
            // List.Sort only reorders the list, so each row's transform is moved to match. The
            // template rows end up as the first siblings in sorted order, ahead of the padding
            // rows.
            for (int i = 0; i < _templateListEntryObjectsList.Count; i++)
                _templateListEntryObjectsList[i].transform.SetSiblingIndex(i);
        }

        private void CalculateScenarioListEntryHeight()
        {
            // Returns the height of the scroll view area.
            float scrollViewHeight = scenarioScrollview.GetComponent<RectTransform>().rect.height;
            
            // Returns the spacing between list objects.
            float listEntrySpacing = scenarioScrollview.content.GetComponent<VerticalLayoutGroup>().spacing *
                                     (fullListCount - 1);

            // The view height minus the total gap between rows, shared among all slots. For
            // example, height 800, spacing 10 and 12 slots give 10 × 11 = 110, so each row is (800
            // − 110) / 12 = 57.5.
            _templateListEntryHeight = (scrollViewHeight - listEntrySpacing) / fullListCount;

            foreach (ScenarioBrowserEntryBase templateScenarioEntry in _templateListEntryObjectsList)
                templateScenarioEntry.SetScenarioEntryHeight(_templateListEntryHeight);

            foreach (EmptyScenarioListEntry simulationScenarioEntry in _emptyTemplateListEntryObjectsList)
                simulationScenarioEntry.SetEntryHeight(_templateListEntryHeight);
        }

        /// <summary>
        /// Unity calls this when the rect changes size; the heights are computed again only while
        /// the component is enabled.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!enabled)
                return;

            CalculateScenarioListEntryHeight();
        }

        public void SelectScenario(ScenarioBrowserEntryBase scenarioEntry)
        {
            // Only the identifier is passed on; the wizard stores it as the chosen template.
            string scenarioIdentifier = scenarioEntry.scenarioEntryData.data.scenarioIdentifier;
            
            _wizard.UpdateScenarioTemplate(scenarioIdentifier);
        }

        public void ResetSelectedScenarioDisplay()
        {
        }

        public void DuplicateScenario()
        {
        }

        public void TemplateScenario()
        {
        }

        public void DeleteScenario()
        {
        }

        #endregion
    }
}
