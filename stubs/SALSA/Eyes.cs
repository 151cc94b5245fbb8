// Stand-in for CrazyMinnow SALSA's Eyes component: look target, affinity settings and head bones; it moves nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class Eyes : MonoBehaviour
    {
        public Transform lookTarget;

        public bool useAffinity;

        [Range(0f, 1f)]
        public float affinityPercentage = 0.75f;

        public Vector2 affinityTimerRange = new Vector2(2f, 5f);

        public List<EyesHeadBone> headBones = new List<EyesHeadBone>();
    }

    [Serializable]
    public class EyesHeadBone
    {
        public List<Transform> trans = new List<Transform>();
    }
}
