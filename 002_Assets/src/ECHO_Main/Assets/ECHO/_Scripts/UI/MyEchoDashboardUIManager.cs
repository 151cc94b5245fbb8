using UnityEngine;

namespace Echo.My.UI
{
    /// <summary>
    /// Manages the My ECHO dashboard UI.
    /// </summary>
    public class MyEchoDashboardUIManager : MonoBehaviour
    {
        private MyEchoMenuManager _menuManager;

        void Awake()
        {
            _menuManager = GetComponentInParent<MyEchoMenuManager>();
        }
    }
}
