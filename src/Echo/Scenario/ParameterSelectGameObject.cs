/*
 * Shows one chosen game object, or a group of objects, and hides the rest, driven by a string
 * parameter. In individual mode the value is matched against object names; in grouped mode it is
 * matched against group titles. A none value hides every listed object. The JSON value list
 * follows whichever mode is active. The two selection routines are public statics that take the
 * arrays as arguments.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Echo.Scenario
{
   public class ParameterSelectGameObject : ParameterComponent<StringInstance>
   {
      #region MonoBehaviour Functions

      public enum SelectionType
      {
         [InspectorName("Individual")]
         INDIVDUAL,
         
         [InspectorName("Grouped")]
         GROUPED
      }
      
      /// <summary>
      /// Titled set of objects that are shown together when its title is the selected value.
      /// </summary>
      [Serializable]
      public struct SelectionGroup
      {
         public string title;
         public GameObject[] selection;
      }

      [Header("Graphic Values")]
      [SerializeField]
      private SelectionType _selectionType;
      [SerializeField]
      private GameObject[] _selection;
      [SerializeField]
      private SelectionGroup[] _groupedSelection;
      
      private void OnValidate()
      {
         if (Application.isPlaying == false || Instance.Controller == ParameterController.NONE)
         {
            return;
         }

         var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
         OnChangeStateRequest(change);
      }
      
      #endregion

      #region Parameter

      public override void OnChangeStateRequest(ParameterStateChange change)
      {
         SelectGameObject();
      }

      public override void AddFieldsToJson(JObject json)
      {
         base.AddFieldsToJson(json);
         AddEnumValueToJson(json, "None");
         switch (_selectionType)
         {
            // The values offered follow the selection type. In individual mode they are object
            // names, so objects sharing a name appear as duplicate values.
            case SelectionType.INDIVDUAL:
            {
               foreach (var selection in _selection)
               {
                  AddEnumValueToJson(json, selection.name);
               }
               break;
            }
            case SelectionType.GROUPED:
            {
               for (var i = 0; i < _groupedSelection.Length; i++)
               {
                  AddEnumValueToJson(json, _groupedSelection[i].title);
               }
               break;
            }
         }
      }

      #endregion
      
      #region Internal

      private void SelectGameObject()
      {
         string selectedGameObjectName = Instance.currentValue;
         switch (_selectionType)
         {
            case SelectionType.INDIVDUAL:
               SelectIndividualGameObjects(selectedGameObjectName, _selection);
               break;
            case SelectionType.GROUPED:
               SelectGroupedGameObjects(selectedGameObjectName, _groupedSelection);
               break;
         }
      }

      public static void SelectIndividualGameObjects(string selectedGameObjectName, GameObject[] selection)
      {
         // A none value hides every object instead of matching names.
         if (ParameterEnumValues.IsNoneString(selectedGameObjectName))
         {
            foreach (var go in selection)
            {
               go.SetActive(false);
            }
            return;
         }
         
         foreach (var go in selection)
         {
            // Every object whose name equals the value is shown and all others are hidden, so
            // several same-named objects are shown together.
            go.SetActive(go.name == selectedGameObjectName);
         }
      }

      public static void SelectGroupedGameObjects(string selectedGameObjectName, SelectionGroup[] groupedSelection)
      {
         if (ParameterEnumValues.IsNoneString(selectedGameObjectName))
         {
            for (int i = 0; i < groupedSelection.Length; i++)
            {
               foreach (var go in groupedSelection[i].selection)
               {
                  go.SetActive(false);
               }
            }
            return;
         }
         // Tracks objects already shown by a matching group, so a later non-matching group that
         // shares them cannot hide them again.
         var enabledObjects = new List<GameObject>();

         for (int i = 0; i < groupedSelection.Length; i++)
         {
            var group = groupedSelection[i];
            // Group order matters for shared objects. With A in G1 and G2, selecting G1 shows A
            // and then G2 skips it. Selecting G2 first hides A while handling G1 and then shows it
            // again in G2. Either way A ends up active.
            if (group.title == selectedGameObjectName)
            {
               foreach (var go in group.selection)
               {
                  go.SetActive(true);
                  enabledObjects.Add(go);
               }
            }
            else
            {
               foreach (var go in group.selection)
               {
                  if (!enabledObjects.Contains(go))
                  {
                     go.SetActive(false);
                  }
               }
            }
         }
      }
      
      #endregion
   }
}
