// Stand-in for FMOD's Unity integration (not the real audio engine): event references, the runtime manager that
// creates event instances, the emitter and listener components. Plain state holders; nothing is heard.
using Il2CppFMOD;
using Il2CppFMOD.Studio;
using UnityEngine;

namespace Il2CppFMODUnity
{
    public partial struct EventReference
    {
        /// <summary>
        /// Instances record only the GUID and path given; one-shots and the emitter then set 3D
        /// attributes, start and release them.
        /// </summary>
        public GUID Guid;
        public string Path;
    }

    public static partial class RuntimeManager
    {
        /// <summary>
        /// Unknown GUIDs or paths still yield an instance here; FMOD throws EventNotFoundException.
        /// </summary>
        public static EventInstance CreateInstance(GUID guid) => new EventInstance(new EventInstanceState { Guid = guid });
        public static EventInstance CreateInstance(string path) => new EventInstance(new EventInstanceState { Path = path });
        public static EventInstance CreateInstance(EventReference eventReference) =>
            new EventInstance(new EventInstanceState { Guid = eventReference.Guid, Path = eventReference.Path });

        public static void PlayOneShot(GUID guid, Vector3 position = default) => PlayOneShot(CreateInstance(guid), position);
        public static void PlayOneShot(string path, Vector3 position = default) => PlayOneShot(CreateInstance(path), position);

        private static void PlayOneShot(EventInstance instance, Vector3 position)
        {
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }
    }

    public static partial class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(Vector3 position) => new ATTRIBUTES_3D
        {
            position = new VECTOR { x = position.x, y = position.y, z = position.z },
            forward = new VECTOR { z = 1f },
            up = new VECTOR { y = 1f },
        };
    }

    public partial class StudioEventEmitter
    {
        public EventReference EventReference;
        public bool AllowFadeout = true;
        private EventInstance _instance;

        public EventInstance EventInstance => _instance;

        public void Play()
        {
            if (!_instance.isValid()) _instance = RuntimeManager.CreateInstance(EventReference);
            _instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            _instance.start();
        }

        public void Stop()
        {
            if (!_instance.isValid()) return;
            _instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            _instance.release();
            _instance = default;
        }
    }
}
