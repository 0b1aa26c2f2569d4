// Stand-in for UnityEngine.VFX's VisualEffect (not the real engine): a state holder of playing/paused, play rate and the
// exposed properties set by name; nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public partial class VisualEffect
    {
        private List<KeyValuePair<string, object>> _properties = new List<KeyValuePair<string, object>>();

        public bool playing;
        public bool pause;
        public float playRate = 1f;
        public int reinitCount;

        public void Play() => playing = true;
        public void Stop() => playing = false;

        // Resets the simulation (counted); the play state is kept.
        public void Reinit() => reinitCount++;

        public void SetBool(string name, bool b) => Set(name, b);
        public void SetFloat(string name, float f) => Set(name, f);
        public void SetVector3(string name, Vector3 v) => Set(name, v);

        private void Set(string name, object value)
        {
            int i = _properties.FindIndex(p => p.Key == name);
            if (i >= 0) _properties[i] = new KeyValuePair<string, object>(name, value);
            else _properties.Add(new KeyValuePair<string, object>(name, value));
        }
    }
}
