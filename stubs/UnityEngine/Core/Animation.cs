// Stand-in for Unity's animation and audio components (UnityEngine): Animator keeps its parameters and state, Animation and AudioListener hold flags.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    // Stand-in: the controller carries the parameter list that Unity's controller asset defines.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> values = new();
        readonly AnimatorStateInfo[] states = { new() };
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Fixed true here; Unity gives false once the transform hierarchy is optimized.
        /// </summary>
        public bool hasTransformHierarchy => true;
        /// <summary>
        /// Always one layer here; Unity counts the controller's layers.
        /// </summary>
        public int layerCount => states.Length;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        // Unity hashes names with CRC-32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        float Get(int id) => values.TryGetValue(id, out var v) ? v : 0;
        public float GetFloat(int id) => Get(id);
        public int GetInteger(int id) => (int)Get(id);
        public bool GetBool(int id) => Get(id) != 0;
        public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetInteger(int id, int value) => values[id] = value;
        public void SetBool(string name, bool value) => values[StringToHash(name)] = value ? 1 : 0;
        public void SetBool(int id, bool value) => values[id] = value ? 1 : 0;
        public void ResetTrigger(int id) => values[id] = 0;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => states[layerIndex];
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int l = layer < 0 ? 0 : layer;
            // Both hashes get the one value here; in Unity fullPathHash covers the layer-qualified
            // path, shortNameHash only the state name.
            states[l] = new AnimatorStateInfo { fullPathHash = stateNameHash, shortNameHash = stateNameHash, normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime };
        }
        // Advances every layer's state time by deltaTime (states last one second).
        public void Update(float deltaTime) { for (int i = 0; i < states.Length; i++) states[i].normalizedTime += deltaTime; }
    }

    public class Animation : Behaviour { }

    public class AudioListener : Behaviour
    {
        /// <summary>
        /// Only a stored flag here; in Unity it pauses the audio system.
        /// </summary>
        public static bool pause { get; set; }
    }
}
