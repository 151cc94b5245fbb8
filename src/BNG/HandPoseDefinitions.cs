using UnityEngine;

namespace BNG {
    
    public enum HandPoseId {
        Default = 0,
        Generic = 1,
        PingPongBall = 2,
        Controller = 3,
        Rock = 4,
        PistolGrip = 50,        
    }

    public class HandPoseDefinitions : MonoBehaviour {
    }
}
