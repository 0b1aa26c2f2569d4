// Stand-in for the game's beetle class abilities and the props they and the maps spawn (not the real game):
// networked ability flags, effect and sound references, horns, walls, decals, projectiles and launch pads.
using Il2CppNuiN.SpleenTween;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.VFX;

namespace Il2Cpp
{
    public partial class BeetleClass
    {
        /// <summary>
        /// Most classes here only hold references and networked flags, but a few derive state. The
        /// Goliath reports its wall only while the wall flag is set and moves it in front of itself
        /// each late update. The Bombardier's charge lerp divides the networked progress by the
        /// maximum: 3 of 6 gives 0.5, and a maximum of 0 gives 0. A slippery decal's new size is
        /// written straight into its X and Z scale.
        /// </summary>
        private void Awake() { NetworkVariables.MakeOwn(this); }
    }

    public partial class BeetleClass_Cyborg
    {
        public NetworkVariable<bool> _isAimingLaserScope = new NetworkVariable<bool>();
        public NetworkVariable<bool> _isAimingBallLaser = new NetworkVariable<bool>();
        public NetworkVariable<bool> _laserIsActive = new NetworkVariable<bool>();
        public NetworkVariable<Vector3> _aimLaserEndPos = new NetworkVariable<Vector3>();
        public NetworkVariable<Vector3> _ballAimLaserEndPos = new NetworkVariable<Vector3>();
        public Vector3 BallThrusterDirection;
        public VisualEffect laserEffect;
        public Transform laserAimLineEffect;
        public Transform ballLaserAimLineEffect;
        public Transform ballLaserAimEndSphere;
        public Animator scopeAnimator;
    }

    public partial class BeetleClass_EarthBoring
    {
        public NetworkVariable<bool> _isUnderground = new NetworkVariable<bool>();
        public GameObject ActiveHole;
        public DecalProjector activeHoleDecal;
        public VisualEffect activeHoleEffect;
        public ulong TransitTargetId;
        public float TransitDuration;
    }

    public partial class BeetleClass_Firefly
    {
        public NetworkVariable<bool> _showFireEffect = new NetworkVariable<bool>();
        public GameObject fireEffect;
    }

    public partial class BeetleClass_Ladybug
    {
        public float FlyTime;
        public NetworkedLoopingFMODSound ladybugFlyingSoundLoop;
    }

    public partial class BeetleClass_LongNosedWeevil
    {
        public NetworkVariable<bool> IsVacuumEnabled = new NetworkVariable<bool>();
        public NetworkObject VacuumTarget;
        public NetworkedLoopingFMODSound vacuumSound;
    }

    public partial class BeetleClass_Goliath
    {
        public NetworkVariable<bool> _isWall = new NetworkVariable<bool>();
        public GoliathWall wallPrefab;
        public GoliathWall _activeWall;
        public float wallDistance;

        public GoliathWall ActiveWall => _isWall.Value ? _activeWall : null;

        // Keeps the active wall in front of the beetle.
        public void LateUpdate()
        {
            GoliathWall wall = ActiveWall;
            if (wall == null) return;
            wall.transform.position = transform.position + transform.forward * wallDistance;
            wall.transform.rotation = transform.rotation;
        }
    }

    public partial class BeetleClass_Bombardier
    {
        public bool _isCharging;
        public NetworkVariable<int> _chargeProgress = new NetworkVariable<int>();
        public int MaxChargeProgress;
        public int ShownChargeProgress;
        public VisualEffect chargingEffect;
        public float chargingEffectScaleMin;
        public float chargingEffectScaleMax;

        public void UpdateChargeProgressVisuals(int previousProgress, int newProgress) { ShownChargeProgress = newProgress; }

        public float ChargeProgressLerp => MaxChargeProgress > 0 ? Mathf.Clamp01((float)_chargeProgress.Value / MaxChargeProgress) : 0f;
    }

    public partial class BeetleClass_Longhorn
    {
        public struct AntennaeData
        {
            public int antennaeState;
            public ulong connectedRigidbodyNetworkObjId;
            public Vector3 connectionPoint;
        }

        public NetworkVariable<AntennaeData> AntennaeStatus = new NetworkVariable<AntennaeData>();
        public bool _useAlternateHorn;
        public LonghornHorn hornLineLeft;
        public LonghornHorn hornLineRight;
        public float hornTravelSpeed;
        public float pullHornTravelSpeed;
        public float pullAntennaeSeparation;
        public float pullAntennaeWobbleMult;
    }

    public partial class BeetleClass_Tiger
    {
        public VisualEffect ballTrailVFX;
    }

    public partial class BeetleClass_Potato { }

    public partial class LonghornHorn
    {
        public LineRenderer _line;
        public Transform hornBaseBone;
        public Transform AttachedTarget;
        public int resolution;
        public float wobble;

        public void Detach()
        {
            AttachedTarget = null;
            if (_line != null) _line.enabled = false;
        }
    }

    public partial class RhinoBeetleBallSpike
    {
        public DungBall AttachedBall;
    }

    public partial class GoliathWall
    {
        public Collider col;
        public float MaterialTweenStartTime = float.NegativeInfinity;

        public void ActivateMaterialTweens() { MaterialTweenStartTime = Time.time; }
    }

    public partial class EarthBeetleRampSegment { }

    public partial class EarthBeetleDecal { }

    public partial class SlipperyDecal
    {
        public NetworkVariable<float> DecalSize = new NetworkVariable<float>();
        public DecalProjector decalProjector;
        public float scaleTweenDuration;
        public Ease scaleTweenEase;

        private void Awake() { NetworkVariables.MakeOwn(this); }

        // Scales the decal from its previous size to the new one.
        public void UpdateDecalSize(float previousSize, float newSize)
        {
            transform.localScale = new Vector3(newSize, transform.localScale.y, newSize);
        }
    }

    public partial class FungusBeetleMushroom { }

    public partial class BunnySpawner
    {
        public BunnyPathJumper bunnyPrefab;
    }

    public partial class BunnyPathJumper { }

    public partial class NetworkProjectile
    {
        public Il2CppSystem.Collections.Generic.List<ParticleSystem> destroyParticles = new Il2CppSystem.Collections.Generic.List<ParticleSystem>();
    }

    public partial class NetworkProjectile_AtlasHorn { }

    public partial class LaunchPad
    {
        public FMODSoundPlayer launchSound;
    }
}
