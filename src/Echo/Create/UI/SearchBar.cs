using TMPro;
using UnityEngine;

namespace Echo.Create.UI
{
    /// <summary>
    /// The search field and the sorting and type dropdowns above the scenario list.
    /// </summary>
    public class SearchBar : MonoBehaviour
    {
        [Header("Search")]
        public TMP_InputField searchInputField;
        [SerializeField] private GameObject _clearButton;

        [Header("Dropdowns")]
        public TMP_Dropdown sortingDropdown;
        public TMP_Dropdown typesDropdown;

        /// <summary>
        /// Shows the button that clears the search field only while there is search text.
        /// </summary>
        public void ClearButtonVisibility(string searchText)
        {
            _clearButton.SetActive(!string.IsNullOrEmpty(searchText));
        }
    }
}
