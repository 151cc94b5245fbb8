// Stand-in for UnityEngine.Localization's Locale and LocaleIdentifier: a locale is its code (e.g. "en", "nl") and a display name.
using System;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code) => m_Code = code ?? "";

        public LocaleIdentifier(CultureInfo culture) => m_Code = culture?.Name ?? "";

        public string Code => m_Code ?? "";

        public CultureInfo CultureInfo
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(Code) ? null : CultureInfo.GetCultureInfo(Code);
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);

        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);

        public bool Equals(LocaleIdentifier other) => string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);

        public override int GetHashCode() => Code.ToLowerInvariant().GetHashCode();

        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);

        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);

        public override string ToString()
        {
            CultureInfo culture = CultureInfo;
            return culture == null ? $"Custom({Code})" : $"{culture.EnglishName}({Code})";
        }
    }

    public class Locale : ScriptableObject, IEquatable<Locale>
    {
        [SerializeField] private LocaleIdentifier m_Identifier;
        [SerializeField] private string m_LocaleName;

        public LocaleIdentifier Identifier
        {
            get => m_Identifier;
            set => m_Identifier = value;
        }

        public string LocaleName
        {
            get => string.IsNullOrEmpty(m_LocaleName) ? Identifier.CultureInfo?.EnglishName ?? Identifier.Code : m_LocaleName;
            set => m_LocaleName = value;
        }

        /// <summary>A locale for the code; like a project asset it is not destroyed when the engine loop resets.</summary>
        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = new Locale { m_Identifier = identifier };
            locale.name = locale.LocaleName;
            return locale;
        }

        public bool Equals(Locale other) => !(other is null) && Identifier.Equals(other.Identifier);

        public override string ToString() => LocaleName;
    }
}
