using UnityEngine;

namespace Echo {
    public class ContentSceneLoader : MonoBehaviour {
    }
}
