using UnityEngine;

namespace Echo
{
    public class SpectatorViewGrid : MonoBehaviour
    {
    }
}
