// Stand-in for UnityEngine's ParticleSystem (not the real engine): a state holder of playing/paused/stopped and the
// main module's settings; nothing is simulated. MainModule is a class, as the IL2CPP interop makes it.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public partial class ParticleSystem
    {
        private bool _playing;
        private bool _paused;
        private float _simulationSpeed = 1f;
        private int _clearCount;

        public bool isPlaying => _playing && !_paused;

        public MainModule main => new MainModule(this);

        public void Play(bool withChildren = true) { foreach (ParticleSystem ps in Targets(withChildren)) { ps._playing = true; ps._paused = false; } }

        public void Pause(bool withChildren = true) { foreach (ParticleSystem ps in Targets(withChildren)) if (ps._playing) ps._paused = true; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps._playing = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._clearCount++;
            }
        }

        private System.Collections.Generic.IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public partial class MainModule
        {
            private ParticleSystem _system;

            public MainModule(ParticleSystem system) { _system = system; }

            public float simulationSpeed { get => _system._simulationSpeed; set => _system._simulationSpeed = value; }
        }
    }

    public partial class TrailRenderer
    {
        private System.Collections.Generic.List<Vector3> _points = new System.Collections.Generic.List<Vector3>();

        public bool emitting = true;

        /// <summary>
        /// This stub never records trail points as the transform moves, unlike Unity, so the list
        /// stays empty and Clear has nothing to remove.
        /// </summary>
        public void Clear() => _points.Clear();
    }
}
