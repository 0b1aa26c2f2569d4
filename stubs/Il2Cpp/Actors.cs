// Stand-in for the game's actors (not the real game): network actors, beetles and their parts (class data, stats,
// timers, ability charging, modifiers, ragdoll, footing states), the spectator and the camera-target interface.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppFMODUnity;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>
    /// NetworkActor.LocalActor follows the owner's actor from spawn to despawn, and an owning
    /// spectator sets it after spawn. AbilityCharging allows its ability when at least one charge
    /// is full and no goal of the matching team lies within MinGoalDistance of its parent beetle;
    /// the goal check is skipped when that distance is 0 or less. GameTimer progress is taken from
    /// Time.time, so a 2-second timer started at 10 reads 0.5 at 11. Ragdolling a beetle makes each
    /// of its non-null rigidbodies non-kinematic.
    /// </summary>
    public enum BeetleType { Stag = 0, Cyborg = 10 }

    public enum ModifierType { }

    // Object.Instantiate copies field values, so a copy would share its original's NetworkVariable objects; each
    // behaviour that keeps networked values gives itself its own ones (same values) when it awakes.
    internal static class NetworkVariables
    {
        public static void MakeOwn(object owner)
        {
            for (Type t = owner.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(NetworkVariable<>) && f.GetValue(owner) is object old)
                        f.SetValue(owner, Activator.CreateInstance(f.FieldType, f.FieldType.GetProperty("Value").GetValue(old)));
        }
    }

    // A countdown of Duration from StartTime; Progress runs 0..1 over it on the game clock.
    public partial class GameTimer
    {
        public float Duration;
        public float StartTime = float.NegativeInfinity;

        public float Progress => Duration <= 0f ? 1f : Mathf.Clamp01((Time.time - StartTime) / Duration);
        public bool IsComplete => Progress >= 1f;
    }

    public partial class ICameraTarget
    {
        public ICameraTarget(Il2CppObjectBase target) : base(target) { }

        public static bool IsImplementedBy(Il2CppObjectBase target) => target is NetworkActor || target is DungBall;

        public Transform transform => TryCast<Component>()?.transform;
        public float CameraTargetHeight => TryCast<NetworkActor>() is NetworkActor actor ? actor.CameraTargetHeight : TryCast<DungBall>() is DungBall ball ? ball.CameraTargetHeight : 0f;
    }

    public partial class NetworkActor
    {
        public static NetworkActor LocalActor { get; set; }

        public ulong PingMs;
        public float CameraTargetHeight;

        public override void OnNetworkSpawn() { if (IsOwner) LocalActor = this; }
        public override void OnNetworkDespawn() { if (ReferenceEquals(LocalActor, this)) LocalActor = null; }
    }

    public partial class BeetleClassDataSO : ScriptableObject
    {
        public BeetleType BeetleType;
    }

    public partial class BeetleStatsSO : ScriptableObject
    {
        public float GlideSpeed;
    }

    public partial class BeetleGliding : NetworkBehaviour
    {
        public NetworkVariable<bool> IsGliding = new NetworkVariable<bool>();

        private void Awake() { NetworkVariables.MakeOwn(this); }
    }

    public partial class BeetleLoopingSounds : MonoBehaviour
    {
        public StudioEventEmitter glideLoop;
        public string glideLoopParam = string.Empty;
        public NetworkedLoopingFMODSound FlutterLoop;
    }

    public partial class BeetleRagdollController : NetworkBehaviour
    {
        public Ragdoll ragdoll;

        public void ToggleRagdollLocal(bool on)
        {
            if (ragdoll == null) return;
            if (on) ragdoll.EnableRagdoll();
            else ragdoll.DisableRagdoll();
        }
    }

    public partial class BeetleSkinController : NetworkedCosmeticsController
    {
        public BeetleSkinDataSO SelectedSkin;
    }

    public partial class EquippedGoalEffectController : NetworkBehaviour
    {
        public GoalEffectDataSO SelectedGoalEffect;
    }

    public partial class BeetleActor
    {
        public TeamType Team;
        public ulong PlayerId;
        public BeetleClassDataSO ClassData;
        public BeetleStatsSO Stats;
        public Animator Animator;
        public BeetleEffectsController EffectsController;
        public EquippedGoalEffectController EquippedGoalEffectController;
        public BeetleSkinController skinController;
        public BeetleGliding Gliding;
        public BeetleLoopingSounds LoopingSounds;
        public BeetleRagdollController Ragdoll;
        public AbilityCharging _abilityChargingNormal;
        public AbilityCharging _abilityChargingBall;
        public GameTimer GrabCooldownTimer = new GameTimer();
        public GameTimer HeadbuttCooldownTimer = new GameTimer();
        public NetworkVariable<bool> IsHeadbutting = new NetworkVariable<bool>();
        public Il2CppSystem.Nullable<float> NormalAbilityChargeBarProgressOverride;
        public Il2CppSystem.Nullable<float> BallAbilityChargeBarProgressOverride;
        public bool HasBall;
        public bool IsStunned;
        public bool IsAiming;
        public bool IsAimingBall;
        public bool IsGrounded = true;

        public void OnTeamChanged(TeamType previousTeam, TeamType newTeam) { Team = newTeam; }

        // Timers and networked flags are per beetle, never shared with the prefab it was copied from.
        private void Awake()
        {
            GrabCooldownTimer = new GameTimer();
            HeadbuttCooldownTimer = new GameTimer();
            NetworkVariables.MakeOwn(this);
        }
    }

    public partial class AbilityCharging
    {
        public enum ChargeType { Charge, Cooldown }

        public partial class AbilityStatsSO : ScriptableObject
        {
            public ChargeType ChargeType;
        }

        public AbilityStatsSO AbilityStats;
        public int MaxCharges = 1;
        public int FullCharges;
        public float ChargeLerp;
        public float MinGoalDistance;
        public GameTimer DurationTimer = new GameTimer();
        public GameTimer WindupTimer = new GameTimer();

        public bool IsFull => FullCharges >= MaxCharges;
        public bool CanUseAbility => FullCharges > 0 && !IsTooCloseToAllyGoal() && !IsTooCloseToEnemyGoal();

        public bool IsTooCloseToAllyGoal() => IsTooCloseToGoal(true);
        public bool IsTooCloseToEnemyGoal() => IsTooCloseToGoal(false);

        private bool IsTooCloseToGoal(bool ally)
        {
            BeetleActor beetle = GetComponentInParent<BeetleActor>();
            if (beetle == null || MinGoalDistance <= 0f) return false;
            foreach (Goal goal in UnityEngine.Object.FindObjectsOfType<Goal>())
            {
                if ((goal.OwnerTeam == beetle.Team) == ally && Vector3.Distance(goal.transform.position, beetle.transform.position) < MinGoalDistance) return true;
            }
            return false;
        }

        private void Awake()
        {
            DurationTimer = new GameTimer();
            WindupTimer = new GameTimer();
        }
    }

    public partial class ModifiersController
    {
        private Dictionary<ModifierType, float> _active = new Dictionary<ModifierType, float>();

        public bool HasModifier(ModifierType type) => _active.ContainsKey(type);

        public void RemoveAllModifiersLocal()
        {
            foreach (ModifierType type in new List<ModifierType>(_active.Keys)) RemoveModifierLocal(type, false);
        }

        // Counts every modifier's remaining time down; expired ones are removed.
        public void UpdateModifiersProgress(float deltaTime)
        {
            foreach (ModifierType type in new List<ModifierType>(_active.Keys))
            {
                _active[type] -= deltaTime;
                if (_active[type] <= 0f) RemoveModifierLocal(type, false);
            }
        }

        private void Awake() { _active = new Dictionary<ModifierType, float>(); }
    }

    public partial class Ragdoll
    {
        public Rigidbody[] rigidbodies = new Rigidbody[0];
        public bool IsRagdolled;

        public void EnableRagdoll() { SetRagdolled(true); }
        public void DisableRagdoll() { SetRagdolled(false); }

        private void SetRagdolled(bool on)
        {
            IsRagdolled = on;
            foreach (Rigidbody body in rigidbodies)
            {
                if (body != null) body.isKinematic = !on;
            }
        }
    }

    public partial class BeetleRenderRotation
    {
        public float Velocity;

        public void SetVelocity(float velocity) { Velocity = velocity; }
    }

    public partial class BeetleFootingState { }

    public partial class SpectatorActor
    {
        public Rigidbody RB;
        public GameObject modelRoot;
        public ICameraTarget _lockedTarget;
        public float moveSpeed = 10f;
        public float moveSpeedFast = 25f;
        public float accelSpeed = 8f;
        public float lockedZoomScrollSpeed = 1f;
        public float LockedZoom;
        public Vector3 Velocity;

        public void Initialize() { Velocity = Vector3.zero; LockedZoom = 0f; }
        public void LockTarget(ICameraTarget target) { _lockedTarget = target; }
        public void UnlockTarget() { _lockedTarget = null; }

        public void OnNetworkPostSpawn()
        {
            if (IsOwner) NetworkActor.LocalActor = this;
        }

        // Flies with WASD (Space/Ctrl up and down, Shift fast), easing toward the wanted velocity at accelSpeed.
        public void Move()
        {
            Vector3 input = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) input += Vector3.forward;
            if (Input.GetKey(KeyCode.S)) input += Vector3.back;
            if (Input.GetKey(KeyCode.D)) input += Vector3.right;
            if (Input.GetKey(KeyCode.A)) input += Vector3.left;
            if (Input.GetKey(KeyCode.Space)) input += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl)) input += Vector3.down;
            float speed = Input.GetKey(KeyCode.LeftShift) ? moveSpeedFast : moveSpeed;
            Vector3 wanted = transform.rotation * input.normalized * speed;
            Velocity = Vector3.Lerp(Velocity, wanted, Mathf.Clamp01(accelSpeed * Time.fixedDeltaTime));
            transform.position += Velocity * Time.fixedDeltaTime;
            if (RB != null) RB.linearVelocity = Velocity;
        }
    }
}
