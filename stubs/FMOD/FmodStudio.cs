// Stand-in for the FMOD Studio API (not the real audio engine): GUIDs, 3D attributes and event instances that are
// plain state holders (playing/paused state, 3D position, parameters); nothing is heard.
using System;
using System.Collections.Generic;

namespace Il2CppFMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE }

    public partial struct GUID
    {
        private readonly Guid _value;

        public GUID(Guid value) { _value = value; }

        public static GUID Parse(string text) => new GUID(Guid.Parse(text));

        public override string ToString() => _value.ToString("B");
    }

    public struct VECTOR
    {
        public float x, y, z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position, forward, up;
    }
}

namespace Il2CppFMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, STOPPED, STOPPING }
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    // What one event instance holds; EventInstance is a handle to it.
    public sealed class EventInstanceState
    {
        public Il2CppFMOD.GUID Guid;
        public string Path;
        public PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        public bool Paused;
        public bool Released;
        public Il2CppFMOD.ATTRIBUTES_3D Attributes;
        public readonly Dictionary<string, float> Parameters = new Dictionary<string, float>();
    }

    public partial struct EventInstance
    {
        private readonly EventInstanceState _state;

        public EventInstance(EventInstanceState state) { _state = state; }

        // A released instance lives on until it stops, as a handle does in the real engine.
        public bool isValid() => _state != null && !(_state.Released && _state.State == PLAYBACK_STATE.STOPPED);

        public Il2CppFMOD.RESULT start()
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            _state.State = PLAYBACK_STATE.PLAYING;
            return Il2CppFMOD.RESULT.OK;
        }

        /// <summary>
        /// The mode is ignored and the state goes straight to STOPPED, whereas in FMOD an
        /// ALLOWFADEOUT stop passes through STOPPING while the fade plays, and only IMMEDIATE stops
        /// at once.
        /// </summary>
        public Il2CppFMOD.RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            _state.State = PLAYBACK_STATE.STOPPED;
            return Il2CppFMOD.RESULT.OK;
        }

        public Il2CppFMOD.RESULT setPaused(bool paused)
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            _state.Paused = paused;
            return Il2CppFMOD.RESULT.OK;
        }

        public Il2CppFMOD.RESULT getPlaybackState(ref PLAYBACK_STATE state)
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            state = _state.State;
            return Il2CppFMOD.RESULT.OK;
        }

        public Il2CppFMOD.RESULT set3DAttributes(Il2CppFMOD.ATTRIBUTES_3D attributes)
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            _state.Attributes = attributes;
            return Il2CppFMOD.RESULT.OK;
        }

        /// <summary>
        /// Any name is stored and ignoreseekspeed is ignored, so the value takes effect at once,
        /// whereas FMOD returns an error for a name the event does not define and otherwise moves
        /// toward the value at the parameter's seek speed.
        /// </summary>
        public Il2CppFMOD.RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            _state.Parameters[name] = value;
            return Il2CppFMOD.RESULT.OK;
        }

        public Il2CppFMOD.RESULT release()
        {
            if (!isValid()) return Il2CppFMOD.RESULT.ERR_INVALID_HANDLE;
            _state.Released = true;
            return Il2CppFMOD.RESULT.OK;
        }
    }
}
