using Echo.Generated;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Shared.Settings
{
    /// <summary>
    /// Gives the localized strings of the generated <see cref="GroupedLocalizedString"/> keys, which are entry ids
    /// in one string table.
    /// </summary>
    [CreateAssetMenu(fileName = "LocalizedStringGroup", menuName = "Echo/Localized String Group")]
    public class LocalizedStringGroup : ScriptableObject
    {
        [SerializeField]
        private LocalizedStringTable _table;

        public LocalizedString this[GroupedLocalizedString key] => new LocalizedString(_table.TableReference, (long)key);
    }
}
