/*
 * Declares the value types for replay data: per-layer animator state, ragdoll local poses, camera
 * state and team counts, plus enums for event kinds, entity kinds, camera modes and smoothing
 * levels. Three of the enums are bit-flag sets, so a single byte or uint can hold several states
 * at once. There are no methods here.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using UnityEngine;

namespace BeetleballReplayMod
{
    internal enum ReplayMapCompatibility
    {
        Exact,
        Unknown,
        Different
    }

    /// <summary>
    /// Every field is a plain value, so default(ReplayAnimatorSample) has Valid false, both hashes
    /// 0, all times 0 and InTransition false.
    /// </summary>
    internal struct ReplayAnimatorSample
    {
        public bool Valid;
        public int FullPathHash;
        public float NormalizedTime;
        public float LayerWeight;
        public bool InTransition;
        public int NextFullPathHash;
        public float NextNormalizedTime;
        public float TransitionNormalizedTime;
    }

    internal struct ReplayRagdollSample
    {
        public ReplayVector3 LocalPosition;
        public ReplayQuaternion LocalRotation;
    }

    /// <summary>
    /// Numbering starts at 1, so a zeroed ReplayEventKind matches no named kind.
    /// </summary>
    internal enum ReplayEventKind : byte
    {
        Goal = 1,
        NetworkEffect = 2,
        BallExplosion = 3,
        ModifierAdded = 4,
        ModifierRemoved = 5,
        AttachmentAdded = 6,
        AttachmentRemoved = 7,
        GoalExplosion = 8,
        Sound = 9,
        Bookmark = 10,
        EarthBoringTransit = 11
    }

    /// <summary>
    /// Each member is its own bit, so values combine: hiding both the transit and the mound gives 1
    /// | 2 = 3.
    /// </summary>
    [Flags]
    internal enum ReplayPresentationFlags : byte
    {
        None = 0,
        EarthBoringTransitHidden = 1 << 0,
        EarthBoringMoundHidden = 1 << 1
    }

    /// <summary>
    /// All eight bits of the byte are in use, up to AimingBall = 128, so this type has no room for
    /// another flag. For example, HasBall | Aiming = 1 + 64 = 65.
    /// </summary>
    [Flags]
    internal enum ReplayEntityFlags : byte
    {
        None = 0,
        HasBall = 1 << 0,
        Exploding = 1 << 1,
        Stunned = 1 << 2,
        Headbutting = 1 << 3,
        GlideTrail = 1 << 4,
        FlutterTrail = 1 << 5,
        Aiming = 1 << 6,
        AimingBall = 1 << 7
    }

    /// <summary>
    /// Bits 0 through 22 are assigned, leaving bits 23 to 31 free. For example, FireflyTail |
    /// BallRolling = 1 + 32 = 33.
    /// </summary>
    [Flags]
    internal enum ReplayExtendedFlags : uint
    {
        None = 0,
        FireflyTail = 1u << 0,
        WeevilVacuum = 1u << 1,
        GoliathWall = 1u << 2,
        CyborgScope = 1u << 3,
        CyborgLaser = 1u << 4,
        BallRolling = 1u << 5,
        BombardierCharging = 1u << 6,
        SlipperyDecal = 1u << 7,
        NetworkProjectile = 1u << 8,
        NormalAbilityUsable = 1u << 9,
        BallAbilityUsable = 1u << 10,
        NormalAbilityFull = 1u << 11,
        BallAbilityFull = 1u << 12,
        NormalAbilityWindup = 1u << 13,
        BallAbilityWindup = 1u << 14,
        LonghornAlternateHorn = 1u << 15,
        BallRollingSpawning = 1u << 16,
        NormalAbilityGoalBlocked = 1u << 17,
        BallAbilityGoalBlocked = 1u << 18,
        CyborgBallLaserAim = 1u << 19,
        LadybugFlying = 1u << 20,
        EarthBoringUnderground = 1u << 21,
        EarthBoringDirtSpawning = 1u << 22
    }

    /// <summary>
    /// Generic is 0, so an unset or zeroed kind reads as Generic.
    /// </summary>
    internal enum ReplayEntityKind : byte
    {
        Generic = 0,
        Beetle = 1,
        Ball = 2,
        Bunny = 3,
        Goal = 4,
        Spectator = 5,
        SceneObject = 6
    }

    /// <summary>
    /// In a default instance, Valid is false and Position, Rotation and FieldOfView are all zero.
    /// </summary>
    internal struct ReplayCameraState
    {
        public bool Valid;
        public ReplayVector3 Position;
        public ReplayQuaternion Rotation;
        public float FieldOfView;
    }

    /// <summary>
    /// Recorded is 0, so it is the default mode.
    /// </summary>
    internal enum ReplayCameraMode : byte
    {
        Recorded = 0,
        Free = 1,
        Focus = 2
    }

    /// <summary>
    /// The values rise from Off = 0 to High = 3, and Off is the default.
    /// </summary>
    internal enum ReplayInterpolationSmoothing : byte
    {
        Off = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }

    /// <summary>
    /// In a default instance, Author and SearchIndex are null rather than empty strings.
    /// </summary>
    internal struct ReplayTeamCounts
    {
        public int Blue;
        public int Red;
        public string Author;
        public int AuthorClassIndex;
        public string SearchIndex;
    }
}
