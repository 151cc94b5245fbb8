// Stand-in for UnityEngine.Animator, RuntimeAnimatorController and their parameter types: an animator keeps the values of its controller's parameters; nothing is animated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LastBone = 55
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";

        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimatorControllerParameter[] _parameters = Array.Empty<AnimatorControllerParameter>();

        protected RuntimeAnimatorController()
        {
        }

        internal AnimatorControllerParameter[] Parameters => _parameters;

        /// <summary>Stand-in only: a controller asset with the given name and parameters (as its controller file declares them).</summary>
        public static RuntimeAnimatorController Create(string name, params AnimatorControllerParameter[] parameters)
            => new RuntimeAnimatorController { name = name, _parameters = parameters.ToArray() };
    }

    public class Animator : Behaviour
    {
        private static readonly uint[] _crcTable = CreateCrcTable();

        private RuntimeAnimatorController _controller;
        private Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];
        private Playback _playback;

        public Animator()
        {
            EngineLoop.Schedule(Tick);
        }

        /// <summary>Setting a controller starts its parameters at their defaults (false, 0).</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                State.values.Clear();
            }
        }

        public float speed { get; set; } = 1f;

        public bool applyRootMotion { get; set; }

        /// <summary>Nothing moves the root: it is where the transform is.</summary>
        public Vector3 rootPosition => transform.position;

        public AnimatorControllerParameter[] parameters => _controller != null ? _controller.Parameters.ToArray() : Array.Empty<AnimatorControllerParameter>();

        /// <summary>The hash of a parameter or state name: a CRC-32 of its UTF-8 bytes, stable across runs.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return unchecked((int)~crc);
        }

        public void SetBool(string name, bool value) => SetValue(StringToHash(name), name, value ? 1f : 0f, AnimatorControllerParameterType.Bool);

        public void SetBool(int id, bool value) => SetValue(id, null, value ? 1f : 0f, AnimatorControllerParameterType.Bool);

        /// <summary>Stand-in only (the project reads by hash): the value of a bool parameter.</summary>
        public bool GetBool(string name) => GetValue(StringToHash(name), name, AnimatorControllerParameterType.Bool) != 0f;

        public bool GetBool(int id) => GetValue(id, null, AnimatorControllerParameterType.Bool) != 0f;

        public void SetFloat(string name, float value) => SetValue(StringToHash(name), name, value, AnimatorControllerParameterType.Float);

        public void SetFloat(int id, float value) => SetValue(id, null, value, AnimatorControllerParameterType.Float);

        /// <summary>Stand-in only (not read by the project): the value of a float parameter.</summary>
        public float GetFloat(string name) => GetValue(StringToHash(name), name, AnimatorControllerParameterType.Float);

        public void SetInteger(int id, int value) => SetValue(id, null, value, AnimatorControllerParameterType.Int);

        /// <summary>Stand-in only (not read by the project): the value of an integer parameter.</summary>
        public int GetInteger(string name) => (int)GetValue(StringToHash(name), name, AnimatorControllerParameterType.Int);

        /// <summary>Sets the trigger; nothing consumes it (no state machine runs), so it stays set (GetBool reads it).</summary>
        public void SetTrigger(int id) => SetValue(id, null, 1f, AnimatorControllerParameterType.Trigger);

        public void SetLayerWeight(int layerIndex, float weight) => State.layerWeights[layerIndex] = weight;

        /// <summary>Stand-in only (not read by the project): the layer's weight (the base layer's is 1 until set).</summary>
        public float GetLayerWeight(int layerIndex) => State.layerWeights.TryGetValue(layerIndex, out float weight) ? weight : layerIndex == 0 ? 1f : 0f;

        /// <summary>The transform mapped to the humanoid bone with SetBoneTransform, else null (as for a model that is not humanoid).</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone)
            {
                throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            }

            return _bones[(int)humanBoneId];
        }

        /// <summary>Stand-in only: maps a humanoid bone to a transform of the model, as the model's avatar would.</summary>
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone) => _bones[(int)humanBoneId] = bone;

        private AnimatorControllerParameter Find(int id, string name, AnimatorControllerParameterType type)
        {
            if (_controller == null)
            {
                Warn(0, "Animator is not playing an AnimatorController");
                return null;
            }

            AnimatorControllerParameter parameter = _controller.Parameters.FirstOrDefault(p => Animator.StringToHash(p.name) == id);
            if (parameter == null)
            {
                Warn(id, $"Parameter '{name ?? "Hash " + id}' does not exist.");
                return null;
            }

            bool triggerOrBool = (type == AnimatorControllerParameterType.Bool || type == AnimatorControllerParameterType.Trigger)
                                 && (parameter.type == AnimatorControllerParameterType.Bool || parameter.type == AnimatorControllerParameterType.Trigger);
            if (parameter.type != type && !triggerOrBool)
            {
                Warn(id, $"Parameter '{parameter.name}' is not a {type}.");
                return null;
            }

            return parameter;
        }

        private void SetValue(int id, string name, float value, AnimatorControllerParameterType type)
        {
            if (Find(id, name, type) != null)
            {
                State.values[id] = value;
            }
        }

        private float GetValue(int id, string name, AnimatorControllerParameterType type)
            => Find(id, name, type) != null && State.values.TryGetValue(id, out float value) ? value : 0f;

        /// <summary>Unity repeats these warnings on every call; the stand-in gives each once per animator.</summary>
        private void Warn(int key, string message)
        {
            if (State.warned.Add(key))
            {
                Debug.LogWarning(message);
            }
        }

        /// <summary>Each frame after Update, an animator that plays a controller gives its scripts OnAnimatorMove, as Unity does.</summary>
        private void Tick()
        {
            if (_destroyed)
            {
                return;
            }

            if (_controller != null && isActiveAndEnabled)
            {
                foreach (Component component in gameObject.ComponentsSnapshot())
                {
                    if (component is MonoBehaviour mb && mb._awoken && !mb._destroyed && mb.isActiveAndEnabled)
                    {
                        EngineLoop.SendMessage(mb, "OnAnimatorMove");
                    }
                }
            }

            EngineLoop.Schedule(Tick);
        }

        /// <summary>The parameter values of this animator (Instantiate copies fields, so a copy that still holds its original's starts afresh).</summary>
        private Playback State => _playback != null && _playback.owner == GetInstanceID() ? _playback : _playback = new Playback(GetInstanceID());

        private static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }

                table[i] = c;
            }

            return table;
        }

        private sealed class Playback
        {
            public readonly int owner;
            public readonly Dictionary<int, float> values = new Dictionary<int, float>();
            public readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
            public readonly HashSet<int> warned = new HashSet<int>();

            public Playback(int owner)
            {
                this.owner = owner;
            }
        }
    }
}
