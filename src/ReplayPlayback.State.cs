/*
 * Holds the shared state of a replay playback component and a few helpers that read recorded
 * replay data. The dictionaries keyed by int track per-entity runtime objects, descriptors, entity
 * states and per-ball timing. The pointer sets and timed-effect lists track native particle,
 * visual effect and animator components together with their baseline speeds. The helpers map
 * values recorded in older format versions onto current enum values, replay an attachment event
 * onto an entity's ball attachments controller, and binary-search the time-sorted frame and event
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Il2Cpp;
using Il2CppFMODUnity;
using Il2CppInterop.Runtime;
using Il2CppFMOD;
using Il2CppFMOD.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.VFX;
using Unity.Cinemachine;

namespace BeetleballReplayMod;

internal sealed partial class ReplayPlayback
{
    /// <summary>
    /// Hashed once when the type initializes, so animator checks compare ints instead of strings.
    /// The two state hashes are full "Layer.State" paths in the base layer, and the third hashes a
    /// parameter name.
    /// </summary>
    private static readonly int CyborgScopeState = Animator.StringToHash("Base Layer.Scope");
    private static readonly int CyborgScopeIdleState = Animator.StringToHash("Base Layer.New State");
    private static readonly int CyborgScopeAimingParameter = Animator.StringToHash("IsAiming");

    private readonly Dictionary<int, PlaybackEntity> _entities = new();
    private readonly Dictionary<int, ReplayEntityDescriptor> _descriptorsByReplayId = new();
    private readonly Dictionary<uint, GameObject> _prefabsByHash = new();
    private readonly Dictionary<int, ReplayEntityState> _statesA = new();
    private readonly Dictionary<int, ReplayEntityState> _statesB = new();
    private readonly Dictionary<int, ReplayEntityState> _statesPrevious = new();
    private readonly Dictionary<int, ReplayEntityState> _statesNext = new();
    private readonly Dictionary<int, List<float>> _ballInteractionTimes = new();
    private readonly Dictionary<int, float> _ballFirstSeenTimes = new();
    private readonly Dictionary<int, float> _ballFirstGoldTimes = new();
    private readonly Dictionary<int, float> _slipperyFirstSeenTimes = new();
    private readonly Dictionary<int, float> _slipperyLastSeenTimes = new();
    private readonly Dictionary<int, List<float>> _ballExplosionTimes = new();
    private readonly Dictionary<int, List<EarthBoringTransitInterval>> _earthBoringTransitsByTarget = new();
    private readonly Dictionary<int, List<EarthBoringTransitInterval>> _earthBoringTransitsByOwner = new();
    private readonly List<ReplayGoalTriggerVolume> _goalTriggerVolumes = new();
    private readonly HashSet<ReplayEvent> _earlyTriggeredGoalEvents = new();
    private readonly HashSet<ReplayEvent> _earlyTriggeredGoalExplosionEvents = new();
    private readonly HashSet<int> _reportedEntityErrors = new();
    private readonly List<int> _staleEntityIds = new();
    private readonly List<GameObject> _chromaProtectedRoots = new();
    private readonly List<ReplayTimedParticle> _replayTimedParticles = new();
    private readonly List<ReplayTimedVisualEffect> _replayTimedVisualEffects = new();
    private readonly List<ReplayTimedAnimator> _replayTimedAnimators = new();
    /// <summary>
    /// Keyed by native object address (nint) rather than by managed wrapper, so membership checks
    /// go by the underlying object's address.
    /// </summary>
    private readonly HashSet<nint> _replayTimedParticlePointers = new();
    private readonly HashSet<nint> _replayTimedVisualEffectPointers = new();
    private readonly HashSet<nint> _replayTimedAnimatorPointers = new();
    private readonly HashSet<nint> _effectSpawnSnapshotPointers = new();
    private readonly ChromaKeyController _chroma = new();
    private readonly ReplayNativeUI _nativeUI = new();
    private string _sourcePath = string.Empty;
    private string _returnScene = string.Empty;
    private string _loadingStatus = string.Empty;
    private readonly List<Behaviour> _nativeCameraPipeline = new();
    private readonly List<int> _focusEntityIds = new();
    /// <summary>
    /// -1 marks that no focus entry is selected; a valid value indexes _focusEntityIds.
    /// </summary>
    private int _focusIndex = -1;
    private int _focusCameraAnchorReplayId = -1;
    private float _inactiveGoldBallSeconds = 10f;
    private int _softBallReplayId = -1;
    private float _softBallLockSmoothing = 1f;
    private bool _goalSplashEnabled = true;
    private bool _hideOwnNameInRecordedCamera = true;
    private bool _showPlayerTeamOutlines = true;
    private bool _animateEarthBoringBallTransit = true;
    private float _replayFov = 90f;
    private float _cameraMovementSpeed = 1f;
    /// <summary>
    /// NaN serves as an unset marker. Every comparison with NaN is false, so a check for it must
    /// use float.IsNaN rather than ==.
    /// </summary>
    private float _nativeSpectatorMoveSpeed = float.NaN;
    private float _nativeSpectatorFastMoveSpeed = float.NaN;
    private float _nativeSpectatorAcceleration = float.NaN;
    private float _cameraPathEndTime = 1f;
    private float _recordedBaseFov = 80f;
    /// <summary>
    /// Starts at positive infinity, so a test such as time &gt;= _suddenDeathStartTime is false for
    /// every finite replay time until a real start time is stored.
    /// </summary>
    private float _suddenDeathStartTime = float.PositiveInfinity;
    private int _frozenFocusReplayId = -1;

    /// <summary>
    /// Ordinal comparison matches ids character by character, with no culture or case rules.
    /// </summary>
    private readonly Dictionary<string, CosmeticDataSO> _cosmeticAssetCache =
        new(StringComparer.Ordinal);

    private bool _rapidCosmeticsIncludeSkins = true;
    private bool _rapidCosmeticsIncludeHats = true;
    private bool _rapidCosmeticsRestoreOnStop = true;
    private float _rapidCosmeticDelay = 0.5f;
    public float Speed { get; set; } = 1f;

    /// <summary>
    /// Pairs a particle system with its native address. BaseSimulationSpeed keeps the speed to
    /// scale from, and PausedByReplay marks a pause made by playback.
    /// </summary>
    private sealed class ReplayTimedParticle
    {
        public ParticleSystem Component;
        public nint Pointer;
        public bool PausedByReplay;
        public float BaseSimulationSpeed = 1f;
    }

    private sealed class ReplayTimedVisualEffect
    {
        public VisualEffect Component;
        public nint Pointer;
        public float BasePlayRate = 1f;
    }

    private sealed class ReplayTimedAnimator
    {
        public Animator Component;
        public nint Pointer;
        public float BaseSpeed = 1f;
    }
    /// <summary>
    /// Runtime bookkeeping for one spawned replay entity. Many fields start at -1, int.MinValue,
    /// uint.MaxValue or NaN instead of zero, so a value of zero from a recorded frame differs from
    /// the initial marker.
    /// </summary>
    private sealed class PlaybackEntity
    {
        public ReplayEntityDescriptor Descriptor;
        public GameObject Root;
        public bool OwnsRoot;
        public int AbsentFrames;
        public bool LastPlayerOutlineEnabled;
        public int LastBallSize = -1;
        public int LastBallOutlineState = -1;
        public int LastPlayerOutlineTeam = int.MinValue;
        public int LastTeam;
        public ReplayEntityFlags LastFlags;
        public bool FlagsInitialized;
        public readonly List<Animator> Animators = new();
        public bool CosmeticsAppliedActive;
        public NetworkedLoopingFMODSound FlutterLoop;
        public bool FlutterSoundPlaying;
        public StudioEventEmitter GlideLoop;
        public bool GlideSoundPlaying;
        public Il2CppFMOD.Studio.EventInstance ReplayGlideInstance;
        public bool ReplayGlideInstanceValid;
        public bool ReplayGlideUsesEmitter;
        public bool ReplayGlidePaused;
        public bool ScopeHidden;
        public GameObject CyborgScopeOverlayRoot;
        public Animator CyborgScopeOverlayAnimator;
        public Canvas CyborgScopeSourceCanvas;
        public int CyborgScopeAnimatorIndex = -1;
        public int CyborgScopeAnimationSampleOffset = -1;
        public int CyborgScopeParameterSampleOffset = -1;
        public bool CyborgScopeFallbackInitialized;
        public bool CyborgScopeFallbackAiming;
        public float CyborgScopeFallbackReplayTime = float.NaN;
        public bool FireVisualActive;
        public bool VacuumVisualActive;
        public bool VacuumSoundPlaying;
        public bool LadybugFlyingSoundPlaying;
        public VisualEffect WeevilVacuumEffect;
        public object WeevilVacuumController;
        public float NextContinuousEffectScanRealtime;
        public bool LaserVisualActive;
        public bool EarthBoringBurrowInitialized;
        public bool EarthBoringUnderground;
        public bool EarthBoringDirtSpawning;
        public bool EarthBoringTransitHidden;
        /// <summary>
        /// Parallel list with the one below: entry i of the bool list belongs to renderer i, so
        /// both must be added to and cleared together.
        /// </summary>
        public readonly List<Renderer> EarthBoringTransitRenderers = new();
        public readonly List<bool> EarthBoringTransitRendererDefaults = new();
        public ReplayExtendedFlags LastExtendedFlags;
        public bool ExtendedInitialized;
        public int LastAbilityState = int.MinValue;
        public int LastAbilityTarget = int.MinValue;
        public bool LastLonghornAlternate;
        public GameObject LonghornLeftAnchor;
        public GameObject LonghornRightAnchor;
        public LineRenderer LonghornLeftLine;
        public LineRenderer LonghornRightLine;
        public Transform LonghornLeftBase;
        public Transform LonghornRightBase;
        public Material LonghornFallbackMaterial;
        public readonly List<Mesh> RuntimeMeshes = new();
        public int LastBombardierCharge = int.MinValue;
        public uint LastModifierMask = uint.MaxValue;
        public uint LastAttachmentMask = uint.MaxValue;
        public bool ProjectileVisualsStarted;
        public bool RollingVisualsActive;
        public bool BallHiddenByFilter;
        public bool AimTranslucencyActive;
        /// <summary>
        /// Parallel with ScopedRendererDefaults, index for index.
        /// </summary>
        public readonly List<Renderer> ScopedRenderers = new();
        public readonly List<bool> ScopedRendererDefaults = new();
        public readonly List<TrailRenderer> SuppressedTrails = new();
        public readonly List<ParticleSystem> SuppressedParticles = new();
        public readonly List<VisualEffect> SuppressedVisualEffects = new();
        public readonly List<MeshRenderer> SuppressedMeshEffects = new();
        /// <summary>
        /// Parallel with HiddenBallRendererStates, index for index.
        /// </summary>
        public readonly List<Renderer> HiddenBallRenderers = new();
        public readonly List<bool> HiddenBallRendererStates = new();
        public int AimHiddenBallReplayId = -1;
        public float NextFootstepReplayTime = -1f;
        public bool WingVisualsInitialized;
        public bool LastGlideVisual;
        public bool LastFlutterVisual;
        public BeetleAnimationEvents AnimationEvents;
        public GameObject ThrusterAttachmentVisual;
        public readonly List<Renderer> ThrusterAttachmentRenderers = new();
        public nint ThrusterAttachmentPrefabPointer;
        public int ThrusterCreatorReplayId = -1;
        public Vector3 ThrusterDirection;
        public bool ThrusterDirectionValid;
        public bool OwnsThrusterFallbackVisual;
        public bool TigerHeldBallTrailActive;
        public GameObject SpikyAttachmentVisual;
        public bool OwnsSpikyFallbackVisual;
        public nint LastSpikyVisualPointer;
        public int LastSpikyBallSize = int.MinValue;
        public bool SpeakingVisualsSuppressed;
        public readonly List<Renderer> AtlasProxyRenderers = new();
        public bool LastSlipperyDecalActive;
        public float LastSlipperyDecalSize = float.NaN;
        public float LonghornStateStartTime = float.NaN;
        public float LonghornTravelDuration = float.NaN;
        public Transform BallEffectTransform;
        public bool BallEffectBaseScaleCaptured;
        public Vector3 BallEffectBaseScale = Vector3.one;
        public bool BallWasWobbling;
        public bool LegacyStunPoseInitialized;
        public float LegacyStunStartTime;
        public Quaternion LegacyStunBaseRotation = Quaternion.identity;
        public Vector3 LegacyStunAxis = Vector3.forward;
        public bool RagdollBindPoseCaptured;
        public readonly List<Vector3> RagdollBindLocalPositions = new();
        public readonly List<Quaternion> RagdollBindLocalRotations = new();
        public readonly List<Vector3> RagdollBindRootPositions = new();
        public readonly List<Quaternion> RagdollBindRootRotations = new();
        public readonly List<int> RagdollBindDepths = new();
        public readonly List<int> RagdollBindApplicationOrder = new();
    }

    /// <summary>
    /// SkinIndex and HatIndex start at -1, before any position in SkinIds or HatIds.
    /// </summary>
    private sealed class RapidCosmeticSet
    {
        public ReplayEntityDescriptor Player;
        public readonly List<string> SkinIds = new();
        public readonly List<string> HatIds = new();
        public string OriginalSkinId = string.Empty;
        public readonly List<string> OriginalHatIds = new();
        public int SkinIndex = -1;
        public int HatIndex = -1;
    }

    /// <summary>
    /// One timed span from StartTime to EndTime, with the hole and start positions kept alongside
    /// it.
    /// </summary>
    private sealed class EarthBoringTransitInterval
    {
        public int TargetReplayId;
        public int OwnerReplayId;
        public float StartTime;
        public float EndTime;
        public Vector3 HolePosition;
        public Vector3 StartPosition;
    }

    private sealed class ReplayGoalTriggerVolume
    {
        public Goal Goal;
        public Collider Collider;
        public TeamType OwnerTeam;
    }

    /// <summary>
    /// Each kind is a distinct bit, so kinds combine with | and are tested with &amp;. All is 7,
    /// the union of the three bits.
    /// </summary>
    [Flags]
    private enum ReplayTimedEffectKinds
    {
        None = 0,
        Particles = 1,
        VisualEffects = 2,
        Animators = 4,
        All = Particles | VisualEffects | Animators,
    }

    /// <summary>
    /// Maps a recorded legacy modifier value to the current enum. 0 maps to default and succeeds.
    /// Values 1 to 6 shift up by one, so a recorded 3 becomes 4, and enum value 1 is never
    /// produced. Any other value yields default and returns false.
    /// </summary>
    private static bool TryNormalizeLegacyModifierType(int recordedType, out ModifierType modifierType)
    {
        if (recordedType == 0)
        {
            modifierType = default;
            return true;
        }

        if (recordedType >= 1 && recordedType <= 6)
        {
            modifierType = (ModifierType)(recordedType + 1);
            return true;
        }

        modifierType = default;
        return false;
    }

    /// <summary>
    /// With no loaded data, or format version 6 and up, the recorded value is cast unchanged. For
    /// older versions, 65 is remapped to 302. The multiples of five from 85 to 110 (85, 90, … 110)
    /// are rejected, so 90 fails while 91 passes through. Every other value is cast unchanged.
    /// </summary>
    private bool TryNormalizeEffectType(int recordedType, out EffectType effectType)
    {
        if (_data == null || _data.FormatVersion >= 6)
        {
            effectType = (EffectType)recordedType;
            return true;
        }

        if (recordedType == 65)
        {
            effectType = (EffectType)302;
            return true;
        }

        if (recordedType >= 85 && recordedType <= 110 && recordedType % 5 == 0)
        {
            effectType = default;
            return false;
        }

        effectType = (EffectType)recordedType;
        return true;
    }

    /// <summary>
    /// Does nothing if the entity is not spawned, its root is gone, or no controller exists.
    /// Passing true to GetComponentInChildren also searches inactive children.
    /// </summary>
    private void PlayAttachmentEvent(ReplayEvent replayEvent)
    {
        if (!_entities.TryGetValue(replayEvent.ReplayEntityId, out var entity) || entity.Root == null)
        {
            return;
        }

        var controller = entity.Root.GetComponentInChildren<DungBallAttachmentsController>(true);
        if (controller == null)
        {
            return;
        }

        // Int0 carries the attachment type and Float0 the value passed when adding.
        var type = (DungBallAttachmentsController.AttachmentType)replayEvent.Int0;
        // From format version 5 on, CyborgScopeActive attachment events are ignored here.
        if (_data != null && _data.FormatVersion >= 5 &&
            type == DungBallAttachmentsController.AttachmentType.CyborgScopeActive)
        {
            return;
        }

        // Every event kind other than AttachmentAdded is handled as a removal.
        if (replayEvent.Kind == ReplayEventKind.AttachmentAdded)
        {
            controller.AddAttachmentLocal(type, replayEvent.Float0, 0, 0);
        }
        else
        {
            controller.RemoveAttachmentLocal(type);
        }
    }

    /// <summary>
    /// Returns the index of the last frame whose Time is at or before the given time. Frames must
    /// be sorted by ascending Time. If time is before the first frame, or the list is empty (upper
    /// starts at -1, so the loop is skipped), it returns 0.
    /// </summary>
    private int FindFrameIndex(float time)
    {
        var lower = 0;
        var upper = _data.Frames.Count - 1;
        while (lower < upper)
        {
            // Rounding the midpoint up keeps the range shrinking when lower is set to middle.
            // Example with frame times 0, 0.5, 1.0 and time 0.7: middle 1 gives 0.5 <= 0.7, so
            // lower becomes 1. Then middle 2 gives 1.0 > 0.7, so upper becomes 1, and the result
            // is 1.
            var middle = (lower + upper + 1) / 2;
            if (_data.Frames[middle].Time <= time)
            {
                lower = middle;
            }
            else
            {
                upper = middle - 1;
            }
        }
        return lower;
    }

    /// <summary>
    /// Returns the index of the first event whose Time is strictly greater than the given time, or
    /// Events.Count if there is none. Events at exactly that time are therefore counted as already
    /// past. Events must be sorted by ascending Time.
    /// </summary>
    private int FindFirstEventAfter(float time)
    {
        var lower = 0;
        var upper = _data.Events.Count;
        while (lower < upper)
        {
            // Example with event times 0, 1, 1, 2 and time 1: middle 2 gives 1 <= 1, so lower
            // becomes 3. Then middle 3 gives 2 > 1, so upper becomes 3, and the result is 3.
            var middle = (lower + upper) / 2;
            if (_data.Events[middle].Time <= time)
            {
                lower = middle + 1;
            }
            else
            {
                upper = middle;
            }
        }
        return lower;
    }
}
