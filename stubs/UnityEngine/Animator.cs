// Stand-in for UnityEngine's Animator (not the real engine): a state holder of parameters, speed and per-layer states
// (current state, next state of a cross-fade, weights); its controller has one layer and declares no parameters. Update
// really advances the normalized times and the cross-fade (every state is taken as one second long); no clip is sampled.
// Hashes are CRC-32 of the name.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial struct AnimatorStateInfo
    {
        private int _fullPathHash;
        private float _normalizedTime;

        internal AnimatorStateInfo(int fullPathHash, float normalizedTime) { _fullPathHash = fullPathHash; _normalizedTime = normalizedTime; }

        public int fullPathHash => _fullPathHash;
        public float normalizedTime => _normalizedTime;
    }

    public partial struct AnimatorTransitionInfo
    {
        private float _normalizedTime;

        internal AnimatorTransitionInfo(float normalizedTime) { _normalizedTime = normalizedTime; }

        public float normalizedTime => _normalizedTime;
    }

    public partial class AnimatorControllerParameter
    {
        private string _name = string.Empty;

        public int nameHash => Animator.StringToHash(_name);
        public AnimatorControllerParameterType type;
    }

    public partial class Animator
    {
        private struct Layer
        {
            public int State, Next;
            public float Time, NextTime, Weight, Fade, FadeDuration;
        }

        private List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        private List<float> _values = new List<float>();
        private List<Layer> _layers = new List<Layer> { new Layer { Weight = 1f } };

        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;

        public int layerCount => _layers.Count;
        public Il2CppReferenceArray<AnimatorControllerParameter> parameters => _parameters.ToArray();

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        private int ParameterIndex(int hash) => _parameters.FindIndex(p => p.nameHash == hash);

        private float GetValue(int hash) { int i = ParameterIndex(hash); return i >= 0 ? _values[i] : 0f; }

        /// <summary>
        /// A hash that names no declared parameter is ignored silently here, and GetValue reads it
        /// as 0; Unity logs a warning that the parameter does not exist.
        /// </summary>
        private void SetValue(int hash, float value) { int i = ParameterIndex(hash); if (i >= 0) _values[i] = value; }

        public float GetFloat(int id) => GetValue(id);
        public int GetInteger(int id) => (int)GetValue(id);
        public bool GetBool(int id) => GetValue(id) != 0f;
        public void SetFloat(int id, float value) => SetValue(id, value);
        public void SetInteger(int id, int value) => SetValue(id, value);
        public void SetBool(int id, bool value) => SetValue(id, value ? 1f : 0f);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

        public float GetLayerWeight(int layerIndex) => _layers[layerIndex].Weight;

        public void SetLayerWeight(int layerIndex, float weight) { Layer l = _layers[layerIndex]; l.Weight = weight; _layers[layerIndex] = l; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(_layers[layerIndex].State, _layers[layerIndex].Time);

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            Layer l = _layers[layerIndex];
            return l.Next != 0 ? new AnimatorStateInfo(l.Next, l.NextTime) : default;
        }

        public bool IsInTransition(int layerIndex) => _layers[layerIndex].Next != 0;

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            Layer l = _layers[layerIndex];
            return l.Next != 0 ? new AnimatorTransitionInfo(l.Fade) : default;
        }

        // Jumps to the state at once (a running cross-fade ends); a negative layer means layer 0 here.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int index = Mathf.Max(0, layer);
            Layer l = _layers[index];
            // GetCurrentAnimatorStateInfo reports the new state right after this call here,
            // whereas Unity switches states at the animator's next update.
            l.Time = float.IsNegativeInfinity(normalizedTime) ? (l.State == stateNameHash ? l.Time : 0f) : normalizedTime;
            l.State = stateNameHash;
            l.Next = 0;
            _layers[index] = l;
        }

        // Starts a fade to the state lasting normalizedTransitionDuration (of the one-second state), already at normalizedTransitionTime.
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity,
            float normalizedTransitionTime = 0f)
        {
            int index = Mathf.Max(0, layer);
            Layer l = _layers[index];
            l.Next = stateHashName;
            l.NextTime = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset;
            l.FadeDuration = normalizedTransitionDuration;
            l.Fade = normalizedTransitionTime;
            _layers[index] = l;
            if (l.Fade >= 1f) Update(0f);
        }

        public void Update(float deltaTime)
        {
            float step = deltaTime * speed;
            for (int i = 0; i < _layers.Count; i++)
            {
                Layer l = _layers[i];
                l.Time += step;
                if (l.Next != 0)
                {
                    l.NextTime += step;
                    l.Fade = l.FadeDuration > 0f ? l.Fade + step / l.FadeDuration : 1f;
                    if (l.Fade >= 1f) { l.State = l.Next; l.Time = l.NextTime; l.Next = 0; l.Fade = 0f; }
                }
                _layers[i] = l;
            }
        }
    }
}
