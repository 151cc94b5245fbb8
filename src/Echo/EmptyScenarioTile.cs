using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo
{
    /// <summary>
    /// A tile that fills up a scenario list, showing "no scenarios" or "loading" on the first tile when needed.
    /// </summary>
    public class EmptyScenarioTile : MonoBehaviour
    {
        [Header("Tile Components")]
        [SerializeField] private TMP_Text _tileText = null;

        [Header("Localization")]
        [SerializeField] private LocalizedString _noScenariosText = null;
        [SerializeField] private LocalizedString _loadingText = null;

        /// <summary>
        /// Shows the "no scenarios" text on the first empty tile of a list without scenarios; other empty tiles stay blank.
        /// </summary>
        /// <param name="scenarioCount">The number of scenario tiles in the list.</param>
        /// <param name="index">The index of this tile among the empty tiles.</param>
        public void SetStyleFromListIndex(int scenarioCount, int index)
        {
            LocalizationUtility.SetLocalizedString(_tileText, scenarioCount == 0 && index == 0 ? _noScenariosText : null);
        }

        public void SetLoadingStyle()
        {
            LocalizationUtility.SetLocalizedString(_tileText, _loadingText);
        }

        public void SetTileSize(float size)
        {
            GetComponent<LayoutElement>().preferredHeight = size;
        }
    }
}
