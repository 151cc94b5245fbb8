// Stand-in for UnityEngine.Physics and its query and event types (RaycastHit, LayerMask, Collision): no simulation; raycasts hit what a run declares and a run reports contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }
    }

    [Serializable]
    public struct LayerMask
    {
        /// <summary>The project's layers: Unity's built-in ones and the user layers the code names.</summary>
        private static readonly string[] _layerNames = new string[32];

        [SerializeField]
        private int m_Mask;

        static LayerMask()
        {
            _layerNames[0] = "Default";
            _layerNames[1] = "TransparentFX";
            _layerNames[2] = "Ignore Raycast";
            _layerNames[4] = "Water";
            _layerNames[5] = "UI";
            _layerNames[6] = "Player";
            _layerNames[7] = "InteractableCollision";
            _layerNames[8] = "HandCollision";
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        /// <summary>Stand-in only (the project's masks come from its scenes): a mask with these layer bits.</summary>
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>The layer's index, or -1 when the project has no layer of that name.</summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(_layerNames, layerName);
    }

    public class Collision
    {
        private readonly Collider _other;

        internal Collision(Collider other)
        {
            _other = other;
        }

        /// <summary>The other object's collider.</summary>
        public Collider collider => _other;

        /// <summary>The other object's Rigidbody transform, or its collider's when it has no Rigidbody.</summary>
        public Transform transform => _other.AttachedRigidbody != null ? _other.AttachedRigidbody.transform : _other.transform;
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<(int, int)> _ignoredLayers = new HashSet<(int, int)>();
        private static RaycastHit? _declaredHit;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);

        /// <summary>
        /// Nothing is simulated: the ray hits the collider a run declared with SetRaycastHit, when that collider is enabled on
        /// an active object in the layer mask and the hit point lies within maxDistance of the ray's origin; otherwise it hits
        /// nothing.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            if (_declaredHit == null)
            {
                return false;
            }

            RaycastHit hit = _declaredHit.Value;
            Collider collider = hit.collider;
            if (!collider || !collider.Participates || (layerMask & (1 << collider.gameObject.layer)) == 0
                || Vector3.Distance(ray.origin, hit.point) > maxDistance)
            {
                return false;
            }

            hitInfo = hit;
            return true;
        }

        /// <summary>Stand-in only: from now on raycasts hit this collider at the point, with the normal (see Raycast).</summary>
        public static void SetRaycastHit(Collider collider, Vector3 point, Vector3 normal)
        {
            _declaredHit = new RaycastHit { collider = collider, point = point, normal = normal };
        }

        /// <summary>Stand-in only: from now on raycasts hit nothing.</summary>
        public static void ClearRaycastHit() => _declaredHit = null;

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
            {
                throw new ArgumentException("layer numbers must be between 0 and 31");
            }

            (int, int) key = layer1 <= layer2 ? (layer1, layer2) : (layer2, layer1);
            if (ignore)
            {
                _ignoredLayers.Add(key);
            }
            else
            {
                _ignoredLayers.Remove(key);
            }
        }

        /// <summary>Stand-in only (not read by the project): whether contacts between the two layers are ignored.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
            => _ignoredLayers.Contains(layer1 <= layer2 ? (layer1, layer2) : (layer2, layer1));

        /// <summary>
        /// Stand-in only: the two colliders start touching. As Unity does, each side's object (and its Rigidbody's object)
        /// gets OnTriggerEnter(Collider other) when either collider is a trigger, else OnCollisionEnter(Collision) describing
        /// the other side (or the message without an argument, when a script declares it so). Nothing is sent when a collider
        /// is disabled or inactive, or when their layers ignore each other.
        /// </summary>
        public static void ReportContactEnter(Collider a, Collider b) => SendContact(a, b, true);

        /// <summary>Stand-in only: the two colliders stop touching: OnTriggerExit or OnCollisionExit, as ReportContactEnter.</summary>
        public static void ReportContactExit(Collider a, Collider b) => SendContact(a, b, false);

        private static void SendContact(Collider a, Collider b, bool enter)
        {
            if (!a || !b || !a.Participates || !b.Participates || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer))
            {
                return;
            }

            bool trigger = a.isTrigger || b.isTrigger;
            string message = trigger ? (enter ? "OnTriggerEnter" : "OnTriggerExit") : (enter ? "OnCollisionEnter" : "OnCollisionExit");
            SendToSide(a, b, message, trigger);
            SendToSide(b, a, message, trigger);
        }

        private static void SendToSide(Collider self, Collider other, string message, bool trigger)
        {
            object argument = trigger ? other : (object)new Collision(other);
            SendContactMessage(self.gameObject, message, argument);
            Rigidbody body = self.AttachedRigidbody;
            if (body != null && body.gameObject != self.gameObject)
            {
                SendContactMessage(body.gameObject, message, argument);
            }
        }

        /// <summary>Sends the message to every script on the object, with its argument or, as Unity allows, without one.</summary>
        private static void SendContactMessage(GameObject target, string message, object argument)
        {
            foreach (Component component in target.ComponentsSnapshot())
            {
                if (component is MonoBehaviour mb && mb._awoken && !mb._destroyed)
                {
                    if (EngineLoop.FindMessage(mb.GetType(), message, 1) != null)
                    {
                        EngineLoop.SendMessage(mb, message, argument);
                    }
                    else
                    {
                        EngineLoop.SendMessage(mb, message);
                    }
                }
            }
        }

        internal static void Reset()
        {
            _ignoredLayers.Clear();
            _declaredHit = null;
        }
    }
}
