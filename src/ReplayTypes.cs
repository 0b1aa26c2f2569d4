/*
 * Defines the plain data model of a replay. ReplayData holds header fields, entity descriptors,
 * sampled frames of entity states and timed events. ReplayFileSummary holds header data and counts
 * in place of those lists. The small vector and quaternion structs copy Unity's component layout
 * and convert implicitly both ways, so Unity values can be assigned to stored fields directly.
 * Collections are readonly fields built inline, so they are never null. Strings default to empty,
 * and a default of -1 marks an id or index as unset.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using UnityEngine;

namespace BeetleballReplayMod
{
    /// <summary>
    /// Lowercase fields and sqrMagnitude and magnitude follow Unity's Vector3, so code can use
    /// either type the same way. FindClosestBall subtracts two of these after converting a Vector3.
    /// </summary>
    internal struct ReplayVector3
    {
        public float x;
        public float y;
        public float z;

        public ReplayVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// The root is taken in double through Math.Sqrt and then narrowed to float.
        /// </summary>
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static ReplayVector3 operator -(ReplayVector3 left, ReplayVector3 right)
            => new ReplayVector3(left.x - right.x, left.y - right.y, left.z - right.z);
        /// <summary>
        /// Division by zero follows float rules and gives infinity or NaN, not an exception.
        /// </summary>
        public static ReplayVector3 operator /(ReplayVector3 value, float divisor)
            => new ReplayVector3(value.x / divisor, value.y / divisor, value.z / divisor);

        public static implicit operator ReplayVector3(Vector3 value) => new ReplayVector3(value.x, value.y, value.z);
        public static implicit operator Vector3(ReplayVector3 value) => new Vector3(value.x, value.y, value.z);
    }

    internal struct ReplayQuaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public ReplayQuaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// An all-zero quaternion is not a valid rotation, so rotation fields below start at
        /// Identity (0,0,0,1) instead of their default.
        /// </summary>
        public static ReplayQuaternion Identity => new ReplayQuaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Components are copied as they are, with no normalization.
        /// </summary>
        public static implicit operator ReplayQuaternion(Quaternion value) => new ReplayQuaternion(value.x, value.y, value.z, value.w);
        public static implicit operator Quaternion(ReplayQuaternion value) => new Quaternion(value.x, value.y, value.z, value.w);
    }

    internal struct ReplayVector2
    {
        public float x;
        public float y;

        public ReplayVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator ReplayVector2(Vector2 value) => new ReplayVector2(value.x, value.y);
        public static implicit operator Vector2(ReplayVector2 value) => new Vector2(value.x, value.y);
    }

    internal sealed class ReplayAnimatorParameterDescriptor
    {
        public int NameHash;
        public int Type;
    }

    internal sealed class ReplayAnimatorDescriptor
    {
        public string Path = string.Empty;
        public int LayerCount;
        public readonly List<ReplayAnimatorParameterDescriptor> Parameters = new List<ReplayAnimatorParameterDescriptor>();
    }

    internal sealed class ReplayRuntimeMeshDescriptor
    {
        public string Path = string.Empty;
        public readonly List<ReplayVector3> Vertices = new List<ReplayVector3>();
        public readonly List<ReplayVector2> Uvs = new List<ReplayVector2>();
        public readonly List<int> Triangles = new List<int>();
    }

    internal sealed class ReplayEntityDescriptor
    {
        /// <summary>
        /// ReplayId links a descriptor to ReplayEntityState.ReplayId and
        /// ReplayEvent.ReplayEntityId. IsBall looks descriptors up by it and takes the first match.
        /// </summary>
        public int ReplayId;
        public ulong NetworkObjectId;
        public uint PrefabHash;
        /// <summary>
        /// A value of ReplayEntityKind.Ball is what goal recovery uses to decide which entities can
        /// be credited with a goal.
        /// </summary>
        public ReplayEntityKind Kind;
        public string Name = string.Empty;
        public string ScenePath = string.Empty;
        public ulong OwnerClientId;
        /// <summary>
        /// ClassIndex and BeetleType start at -1 rather than 0, so 0 stays a real index.
        /// </summary>
        public int ClassIndex = -1;
        public ulong SteamId;
        public bool IsLocalPlayer;
        public string PlayerName = string.Empty;
        public int BeetleType = -1;
        public int Goals;
        public int Assists;
        public int Saves;
        public int Disrupts;
        public int RecordedTeam;
        public string SkinId = string.Empty;
        public string WingTrailId = string.Empty;
        public string GoalEffectId = string.Empty;
        public readonly List<string> HatIds = new List<string>();
        public readonly List<ReplayAnimatorDescriptor> Animators = new List<ReplayAnimatorDescriptor>();
        public readonly List<ReplayRuntimeMeshDescriptor> RuntimeMeshes = new List<ReplayRuntimeMeshDescriptor>();
    }

    /// <summary>
    /// Holds one entity's state in one frame, matched to its ReplayEntityDescriptor by ReplayId.
    /// </summary>
    internal sealed class ReplayEntityState
    {
        public int ReplayId;
        public ReplayVector3 Position;
        public ReplayQuaternion Rotation;
        public ReplayVector3 Scale;
        public ReplayVector3 Velocity;
        public ReplayVector3 AngularVelocity;
        public int Team;
        public ReplayEntityFlags Flags;
        public float NormalAbilityCharge;
        public float BallAbilityCharge;
        public float GrabCooldown;
        public float HeadbuttCooldown;
        public int Goals;
        /// <summary>
        /// BallSize and AbilityTargetReplayId start at -1 to mean unset. The two segment counts
        /// start at 1.
        /// </summary>
        public int BallSize = -1;
        public int AbilityTargetReplayId = -1;
        public int NormalAbilitySegments = 1;
        public int BallAbilitySegments = 1;
        /// <summary>
        /// Defaults to the unit up vector so an unset normal still has length 1.
        /// </summary>
        public ReplayVector3 EffectNormal = new ReplayVector3(0f, 1f, 0f);
        public ReplayQuaternion EffectRotation = ReplayQuaternion.Identity;
        /// <summary>
        /// RenderRotation has a separate RenderRotationValid flag, which starts false.
        /// </summary>
        public ReplayQuaternion RenderRotation = ReplayQuaternion.Identity;
        public int Assists;
        public int Saves;
        public int Disrupts;
        public ulong PingMs;
        public ReplayExtendedFlags ExtendedFlags;
        public uint ModifierMask;
        public uint AttachmentMask;
        public int AbilityState;
        public float EffectStrength;
        public ReplayVector3 EffectPosition;
        public bool RenderRotationValid;
        public ReplayPresentationFlags PresentationFlags;
        public readonly List<ReplayRagdollSample> RagdollSamples = new List<ReplayRagdollSample>();
        public readonly List<ReplayAnimatorSample> Animations = new List<ReplayAnimatorSample>();
        public readonly List<float> AnimatorParameters = new List<float>();
    }

    internal sealed class ReplayFrame
    {
        /// <summary>
        /// Same time base as ReplayEvent.Time. Goal recovery compares the two directly against its
        /// 2 and 2.5 second windows.
        /// </summary>
        public float Time;
        /// <summary>
        /// Goal recovery finds goals through rises in BlueScore and RedScore between neighbouring
        /// frames.
        /// </summary>
        public int BlueScore;
        public int RedScore;
        public int MatchSecondsRemaining;
        public bool SuddenDeath;
        public ulong PingMs;
        public ReplayCameraState Camera;
        public readonly List<ReplayEntityState> Entities = new List<ReplayEntityState>();
    }

    /// <summary>
    /// The generic fields have no fixed meaning, and what they mean depends on Kind. For a Goal
    /// built by recovery, Int0 is the scoring team, Int1 the opposite team, and ULong0 a host id. A
    /// GoalExplosion carries one id per team in ULong0 and ULong1.
    /// </summary>
    internal sealed class ReplayEvent
    {
        public float Time;
        public ReplayEventKind Kind;
        /// <summary>
        /// Starts at -1, meaning no entity. A recovered goal with no matching explosion keeps this
        /// value.
        /// </summary>
        public int ReplayEntityId = -1;
        public int Int0;
        public int Int1;
        public ulong ULong0;
        public ulong ULong1;
        public ReplayVector3 Position;
        public ReplayQuaternion Rotation = ReplayQuaternion.Identity;
        public float Float0;
        public float Float1;
        public float Float2;
        public string String0 = string.Empty;
        public string String1 = string.Empty;
    }

    internal sealed class ReplayData
    {
        public const int CurrentFormatVersion = 14;

        /// <summary>
        /// A new ReplayData starts at CurrentFormatVersion (14) unless the field is assigned.
        /// </summary>
        public int FormatVersion = CurrentFormatVersion;
        public long StartedUtcTicks;
        public string GameVersion = string.Empty;
        public string MapBuildFingerprint = string.Empty;
        public string MapId = string.Empty;
        public string MapScene = string.Empty;
        public string AuthorName = string.Empty;
        public int GameMode;
        public int SampleRate;
        public float Duration;
        /// <summary>
        /// RecoverFinalScore overwrites FinalBlueScore and FinalRedScore from the frame scores.
        /// </summary>
        public int FinalBlueScore;
        public int FinalRedScore;
        public bool Starred;
        public readonly List<ReplayEntityDescriptor> Entities = new List<ReplayEntityDescriptor>();
        public readonly List<ReplayFrame> Frames = new List<ReplayFrame>();
        /// <summary>
        /// EnsureGoalEvents expects to be able to append here and re-sort by Time.
        /// </summary>
        public readonly List<ReplayEvent> Events = new List<ReplayEvent>();
    }

    /// <summary>
    /// Lighter view of one replay file. It keeps counts in place of the frame, entity and event
    /// lists, along with file-level values such as size and bookmark times.
    /// </summary>
    internal sealed class ReplayFileSummary
    {
        public string Path = string.Empty;
        public int FormatVersion;
        public string GameVersion = string.Empty;
        public DateTime StartedUtc;
        public string MapBuildFingerprint = string.Empty;
        public string MapId = string.Empty;
        public string MapScene = string.Empty;
        public string AuthorName = string.Empty;
        public int GameMode;
        public int SampleRate;
        public float Duration;
        public int BlueScore;
        public int RedScore;
        public int FrameCount;
        public int EntityCount;
        public int EventCount;
        public int LegacyAudioChunkCount;
        public bool Starred;
        public long FileSize;
        public readonly List<float> Bookmarks = new List<float>();
        public int BluePlayers;
        public int RedPlayers;
        public bool TeamCountsReady;
        /// <summary>
        /// Starts at -1, the same unset marker as ReplayEntityDescriptor.ClassIndex.
        /// </summary>
        public int AuthorClassIndex = -1;
        public string SearchIndex = string.Empty;
    }

    /// <summary>
    /// One cosmetic choice with an id, a display name and whether it is equipped.
    /// </summary>
    internal sealed class ReplayCosmeticOption
    {
        public string Id = string.Empty;
        public string Name = string.Empty;
        public bool Equipped;
    }
}
