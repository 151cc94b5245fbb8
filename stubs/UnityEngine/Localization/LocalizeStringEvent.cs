// Stand-in for UnityEngine.Localization.Components.LocalizeStringEvent: raises OnUpdateString with its LocalizedString's text while enabled, and again when the text changes.
using UnityEngine.Events;

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEvent<string> m_UpdateString = new UnityEvent<string>();
        private bool _listening;

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                StopListening();
                m_StringReference = value;
                if (isActiveAndEnabled)
                {
                    StartListening();
                }
            }
        }

        public UnityEvent<string> OnUpdateString
        {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        public void RefreshString() => m_StringReference?.RefreshString();

        protected virtual void OnEnable() => StartListening();

        protected virtual void OnDisable() => StopListening();

        protected virtual void UpdateString(string value) => m_UpdateString.Invoke(value);

        private void StartListening()
        {
            if (!_listening && m_StringReference != null)
            {
                _listening = true;
                m_StringReference.StringChanged += UpdateString;
            }
        }

        private void StopListening()
        {
            if (_listening && m_StringReference != null)
            {
                m_StringReference.StringChanged -= UpdateString;
            }

            _listening = false;
        }
    }
}
