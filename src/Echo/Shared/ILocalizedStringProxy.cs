/*
 * Two ILocalizedString implementations. One wraps fixed text, returns it directly or through an
 * already-completed Addressables handle, and ignores locale overrides. The other forwards every
 * call, including the locale override, to a Unity Localization LocalizedString.
 */
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Localization;

namespace Echo.Shared
{
	public readonly struct SharedLocalizedString : ILocalizedString
	{
		private readonly string _text;

		public SharedLocalizedString(string text)
		{
			_text = text;
		}
		
		public string GetLocalizedString()
		{
			return _text;
		}

		public AsyncOperationHandle<string> GetLocalizedStringAsync()
		{
			// The handle is created already completed with the text, so awaiting callers continue
			// at once; the null argument means no error.
			return UnityEngine.AddressableAssets.Addressables.ResourceManager.CreateCompletedOperation(_text, null);
		}
		
		public Locale LocaleOverride
		{
			get => null;
			set { }
		}
	}
	
	public readonly struct UnityLocalizedString : ILocalizedString
	{
		private readonly UnityEngine.Localization.LocalizedString _localizedString;

		public UnityLocalizedString(UnityEngine.Localization.LocalizedString localizedString)
		{
			_localizedString = localizedString;
		}
		
		public string GetLocalizedString()
		{
			return _localizedString.GetLocalizedString();
		}

		public AsyncOperationHandle<string> GetLocalizedStringAsync()
		{
			return _localizedString.GetLocalizedStringAsync();
		}
		
		public Locale LocaleOverride
		{
			get => _localizedString.LocaleOverride;
			set => _localizedString.LocaleOverride = value;
		}
	}
}
