/*
 * Sets the avatar list's cell height so that fullListCount tiles fill the visible height of the
 * scroll view, and recalculates whenever the list is enabled or its rect changes size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public class AvatarList : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private ScrollRect _avatarListScrollview;
        
        [SerializeField] private int fullListCount = 6;
        
        private RectTransform _scrollViewRect;
        private FlexibleGridLayout _scrollViewLayout;
        private float _avatarTileSize = 276;

        private void Awake() 
        {
            _scrollViewRect = _avatarListScrollview.GetComponent<RectTransform> ();
            _scrollViewLayout = _avatarListScrollview.content.GetComponent<FlexibleGridLayout>();
        }

        private void OnEnable()
        {
            CalculateScenarioTileSize();
        }

        private void OnRectTransformDimensionsChange()
        {
            CalculateScenarioTileSize();
        }

        /// <summary>
        /// Rows are fullListCount divided by columns using integer division. With 6 tiles in 2
        /// columns there are 3 rows and 2 gaps, so a 900-pixel view with spacing 15 gives (900 -
        /// 30) / 3 = 290. The cell width is left as it is.
        /// </summary>
        private void CalculateScenarioTileSize()
        {
            // Nothing is done until Awake has cached both components.
            if (_scrollViewRect == null || _scrollViewLayout == null)
                return;
            
            float listHeight = _scrollViewRect.rect.height;
            float listVerticalSpacing = _scrollViewLayout.spacing.y; // just setting this to a var for readability
            int listColumns = _scrollViewLayout.columns;
            float totalSpacing = listVerticalSpacing * (fullListCount / listColumns - 1);
            
            _avatarTileSize = (listHeight - totalSpacing) / (fullListCount / listColumns);
            _scrollViewLayout.cellSize = new Vector2(_scrollViewLayout.cellSize.x, _avatarTileSize);
        }
    }
}
