// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule: the UI input module component and the actions asset it uses.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
        public InputActionAsset actionsAsset { get; set; }
    }
}
