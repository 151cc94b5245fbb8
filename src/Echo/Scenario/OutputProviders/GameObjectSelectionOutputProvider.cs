/*
 * Selects GameObjects named by a string parameter's current value. Depending on the selection
 * type, it passes the name either to individual selection over _selection or to grouped selection
 * over _groupedSelection, both in ParameterSelectGameObject.
 */
using UnityEngine;

namespace Echo.Scenario.OutputProviders
{


    public class GameObjectSelectionOutputProvider : ParameterOutputProvider<StringInstance>
    {
        

        public enum SelectionType
        {
            [InspectorName("Individual")]
            INDIVDUAL,
            [InspectorName("Grouped")]
            GROUPED
        }



        [Header("Graphic Values")]
        [SerializeField]
        SelectionType _selectionType;

        [SerializeField]
        GameObject[] _selection;

        /// <summary>
        /// Read only when the selection type is GROUPED, just as _selection is read only for
        /// INDIVDUAL.
        /// </summary>
        [SerializeField]
        ParameterSelectGameObject.SelectionGroup[] _groupedSelection;

        /// <summary>
        /// Runs on each value change, and also on linking, where the base class pushes a USER_VALUE
        /// refresh.
        /// </summary>
        protected override void OnInstanceValueChanged(StringInstance instance, ChangeType type)
        {
            string selectedGameObjectName = instance.currentValue;
            SelectGameObject(selectedGameObjectName);
        }

        private void SelectGameObject(string selectedGameObjectName)
        {
            switch (_selectionType)
            {
                case SelectionType.INDIVDUAL:

                    ParameterSelectGameObject.SelectIndividualGameObjects(selectedGameObjectName, _selection);
                    break;

                case SelectionType.GROUPED:

                    ParameterSelectGameObject.SelectGroupedGameObjects(selectedGameObjectName, _groupedSelection);
                    break;
            }
        }
    }

} 
