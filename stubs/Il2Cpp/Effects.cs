// Stand-in for the game's effects and sounds (not the real game): network effect assets and their spawner, the goal
// explosion object, the native goal replay's sampled states, FMOD sound players, beetle wing/wind effects, footsteps,
// voice-chat speaking visuals and team-coloured map props. Plain state holders; effects are copied objects, nothing renders.
using System.Collections;
using System.Collections.Generic;
using Il2CppFMODUnity;
using Il2CppFMOD.Studio;
using Il2CppHighlightPlus;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;

namespace Il2Cpp
{
    public enum EffectType { Tiger_ConsumeBallShotAura }

    public partial class FMODSoundPlayer
    {
        public EventReference eventReference;
        public EventInstance LastInstance;
        public Transform AttachedTo;

        public void PlayEventNoParams() => Play(transform.position, null);

        public void PlayEventAttached(Transform attachTo, Rigidbody rigidbody, string parameterName) =>
            Play(attachTo != null ? attachTo.position : transform.position, attachTo);

        internal void Play(Vector3 position, Transform attachTo)
        {
            AttachedTo = attachTo;
            LastInstance = RuntimeManager.CreateInstance(eventReference);
            LastInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            LastInstance.start();
            LastInstance.release();
        }
    }

    public partial class NetworkedLoopingFMODSound
    {
        public EventReference eventReference;
        public Il2CppSystem.Nullable<EventInstance> Instance;

        public void OnStartPlaying()
        {
            if (Instance.HasValue) return;
            EventInstance instance = RuntimeManager.CreateInstance(eventReference);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            instance.start();
            Instance = new Il2CppSystem.Nullable<EventInstance>(instance);
        }

        public void OnStopPlaying()
        {
            if (!Instance.HasValue) return;
            Instance.Value.stop(STOP_MODE.ALLOWFADEOUT);
            Instance.Value.release();
            Instance = default;
        }
    }

    public partial class NetworkEffectSO
    {
        public Il2CppSystem.Collections.Generic.List<GameObject> effectObjects = new Il2CppSystem.Collections.Generic.List<GameObject>();
        public Il2CppSystem.Collections.Generic.List<ParticleSystem> particles = new Il2CppSystem.Collections.Generic.List<ParticleSystem>();
        public Il2CppSystem.Collections.Generic.List<VisualEffect> vfx = new Il2CppSystem.Collections.Generic.List<VisualEffect>();
        public Il2CppSystem.Collections.Generic.List<VisualEffect> skinnedVfx = new Il2CppSystem.Collections.Generic.List<VisualEffect>();
        public FMODSoundPlayer sound;

        public void Spawn(Vector3 position, Quaternion rotation, float sizeMult, float volume, float pitchMult) =>
            SpawnWithParent(null, position, rotation, sizeMult, volume, pitchMult);

        // Copies each effect part at the spot (under the parent when given), scaled by sizeMult, starts the copies
        // and plays the sound there.
        public void SpawnWithParent(Transform parent, Vector3 position, Quaternion rotation, float sizeMult, float volume, float pitchMult)
        {
            foreach (GameObject part in effectObjects) SpawnPart(part, parent, position, rotation, sizeMult);
            foreach (ParticleSystem part in particles)
            {
                GameObject copy = part != null ? SpawnPart(part.gameObject, parent, position, rotation, sizeMult) : null;
                if (copy != null) copy.GetComponent<ParticleSystem>().Play(true);
            }
            foreach (VisualEffect part in vfx) PlayCopy(part, parent, position, rotation, sizeMult);
            foreach (VisualEffect part in skinnedVfx) PlayCopy(part, parent, position, rotation, sizeMult);
            if (sound != null) sound.Play(position, parent);
        }

        private static void PlayCopy(VisualEffect part, Transform parent, Vector3 position, Quaternion rotation, float sizeMult)
        {
            GameObject copy = part != null ? SpawnPart(part.gameObject, parent, position, rotation, sizeMult) : null;
            if (copy != null) copy.GetComponent<VisualEffect>().Play();
        }

        private static GameObject SpawnPart(GameObject part, Transform parent, Vector3 position, Quaternion rotation, float sizeMult)
        {
            if (part == null) return null;
            GameObject copy = Object.Instantiate(part, position, rotation);
            copy.SetActive(true);
            copy.transform.localScale = copy.transform.localScale * sizeMult;
            if (parent != null) copy.transform.SetParent(parent, true);
            return copy;
        }
    }

    public partial class NetworkEffectSpawner
    {
        public partial struct EffectSpawnData
        {
            public int effectType;
            public ulong parentObjectId;
            public Vector3 position;
            public Quaternion rotation;
            public float sizeMult;
            public float pitchMult;
            public float volume;
        }

        public static NetworkEffectSpawner Instance { get; private set; }

        public Dictionary<EffectType, NetworkEffectSO> effects = new Dictionary<EffectType, NetworkEffectSO>();
        public readonly List<EffectSpawnData> SpawnedEffects = new List<EffectSpawnData>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        private static Transform FindSpawned(ulong networkObjectId)
        {
            if (networkObjectId == 0UL) return null;
            foreach (NetworkObject candidate in Object.FindObjectsOfType<NetworkObject>())
            {
                if (candidate.IsSpawned && candidate.NetworkObjectId == networkObjectId) return candidate.transform;
            }
            return null;
        }

        private void SpawnLocalCore(EffectSpawnData spawnData)
        {
            SpawnedEffects.Add(spawnData);
            if (effects == null || !effects.TryGetValue((EffectType)spawnData.effectType, out NetworkEffectSO effect) || effect == null) return;
            Transform parent = FindSpawned(spawnData.parentObjectId);
            effect.SpawnWithParent(parent, spawnData.position, spawnData.rotation, spawnData.sizeMult, spawnData.volume, spawnData.pitchMult);
        }
    }

    public partial class GoalEffectObject
    {
        public GoalEffectDataSO defaultEffect;
        public GoalEffectDataSO _activeGoalEffect;
        public Coroutine _scoreEffectRoutine;
        public float effectDuration = 2f;
        public bool IsPlaying;
        public Vector3 LastPosition;
        private int _routineToken;

        public void StopEffect()
        {
            _routineToken++;
            _scoreEffectRoutine = null;
            IsPlaying = false;
        }

        // The explosion: shows at the position with the effect's sound for effectDuration seconds.
        public IEnumerator ScoreEffect(GoalEffectDataSO effect, Vector3 position, Transform pointsParent)
        {
            int token = ++_routineToken;
            IsPlaying = true;
            LastPosition = position;
            if (effect != null && effect.Sound != null) effect.Sound.Play(position, null);
            float end = Time.time + effectDuration;
            while (Time.time < end && token == _routineToken) yield return null;
            if (token != _routineToken) yield break;
            IsPlaying = false;
            _scoreEffectRoutine = null;
        }

        private void PlayEffectCore(Vector3 position)
        {
            StopEffect();
            GoalEffectDataSO effect = _activeGoalEffect != null ? _activeGoalEffect : defaultEffect;
            if (effect == null) return;
            _scoreEffectRoutine = StartCoroutine(ScoreEffect(effect, position, transform));
        }
    }

    public partial class GoalReplayManager
    {
        public enum ReplayObjectType { Beetle }

        public partial class ReplayModifierVisualState { public ModifierType type; }

        public partial class ReplayAttachmentVisualState { public DungBallAttachmentsController.AttachmentType type; }

        public partial class ReplayComponentVisualState { public bool isGlideTrail; }

        public partial class ReplayAnimatorLayerState
        {
            public int layerIndex;
            public int stateHash;
            public float normalizedTime;
            public float layerWeight;
        }

        public partial class ReplayObjectState
        {
            public ulong networkObjectId;
            public ReplayObjectType type;
            public bool visible = true;
            public Vector3 position;
            public Quaternion rotation = Quaternion.identity;
            public Vector3 scale = Vector3.one;
            public Vector3 velocity;
            public TeamType team;
            public bool isStunned;
            public Il2CppSystem.Collections.Generic.List<ReplayModifierVisualState> modifierVisuals = new Il2CppSystem.Collections.Generic.List<ReplayModifierVisualState>();
            public Il2CppSystem.Collections.Generic.List<ReplayAttachmentVisualState> attachmentVisuals = new Il2CppSystem.Collections.Generic.List<ReplayAttachmentVisualState>();
            public Il2CppSystem.Collections.Generic.List<ReplayComponentVisualState> componentVisuals = new Il2CppSystem.Collections.Generic.List<ReplayComponentVisualState>();
            public Il2CppSystem.Collections.Generic.List<ReplayAnimatorLayerState> animatorLayers = new Il2CppSystem.Collections.Generic.List<ReplayAnimatorLayerState>();
        }

        public bool IsPlaying;
        public Il2CppSystem.Collections.Generic.List<ReplayObjectState> _interpolatedStates = new Il2CppSystem.Collections.Generic.List<ReplayObjectState>();
    }

    public partial class BeetleActorEffectsDataSO
    {
        public FMODSoundPlayer JumpSound;
        public FMODSoundPlayer FootstepSound;
        public FMODSoundPlayer SlipperyFootstepsSound;
        public float WindThreshold = 10f;
    }

    public partial class BeetleEffectsController
    {
        public BeetleActor actor;
        public BeetleActorEffectsDataSO data;
        public CosmeticDataSO WingTrail;
        public TeamColourDataSO colourData;
        public SkinnedMeshRenderer[] SkinnedRenderers;
        public VisualEffect _windAuraEffect;
        public Transform _windAuraEffectParent;
        public VisualEffect _glideEffectL;
        public VisualEffect _glideEffectR;
        public VisualEffect _flutterEffectL;
        public VisualEffect _flutterEffectR;
        public TrailRenderer _glideTrailL;
        public TrailRenderer _glideTrailR;
        public NetworkVariable<bool> _glideTrailsActive = new NetworkVariable<bool>();
        public NetworkVariable<bool> _flutterTrailsActive = new NetworkVariable<bool>();
        public HighlightEffect _highlightEffect;
        public HighlightProfile highlightProfileBlueSpectating;
        public HighlightProfile highlightProfileRedSpectating;
        public bool WindEffectActive;

        public bool IsBeetleHidden;

        public BeetleActorEffectsDataSO Data => data;

        public void HideBeetle(bool hide)
        {
            IsBeetleHidden = hide;
            if (SkinnedRenderers == null) return;
            foreach (SkinnedMeshRenderer renderer in SkinnedRenderers)
            {
                if (renderer != null) renderer.enabled = !hide;
            }
        }

        private void Awake()
        {
            _glideTrailsActive = new NetworkVariable<bool>();
            _flutterTrailsActive = new NetworkVariable<bool>();
        }

        // Finds the parts of the beetle that the effects work on.
        public void AssignReferences()
        {
            Component root = actor != null ? actor : this;
            SkinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (_highlightEffect == null) _highlightEffect = root.GetComponentInChildren<HighlightEffect>(true);
        }

        public void RefreshHighlightEffectTeam()
        {
            Component root = actor != null ? actor : this;
            _highlightEffect = root.GetComponentInChildren<HighlightEffect>(true);
        }

        // The wind aura plays at the beetle while it moves at least at the data's wind threshold.
        public void UpdateWindEffect(Vector3 velocity, Vector3 position, float extraSpeed)
        {
            WindEffectActive = data != null && velocity.magnitude + extraSpeed >= data.WindThreshold;
            if (_windAuraEffectParent != null) _windAuraEffectParent.position = position;
            if (_windAuraEffect == null) return;
            if (WindEffectActive) _windAuraEffect.Play();
            else _windAuraEffect.Stop();
        }
    }

    public partial class BeetleAnimationEvents
    {
        public FMODSoundPlayer footstepSound;

        public void PlayFootstepSound()
        {
            if (footstepSound != null) footstepSound.PlayEventAttached(transform, null, null);
        }
    }

    public partial class NetworkedSpeakingState
    {
        public bool _IsSpeaking_k__BackingField;
        public float _Amplitude_k__BackingField;

        public bool IsSpeaking => _IsSpeaking_k__BackingField;
    }

    public partial class BeetleSpeakingVisualsController
    {
        public GameObject _speakingIndicator;

        // The indicator shows while the beetle's voice state says it is speaking.
        public void LateUpdate()
        {
            NetworkedSpeakingState state = GetComponentInParent<NetworkedSpeakingState>(true);
            bool speaking = state != null && state.IsSpeaking;
            if (_speakingIndicator != null && _speakingIndicator.activeSelf != speaking) _speakingIndicator.SetActive(speaking);
        }
    }

    public partial class TeamColourChanger
    {
        public TeamType teamSide;
        public TeamColourDataSO colourData;
        public MeshRenderer[] meshRenderers;
    }
}
