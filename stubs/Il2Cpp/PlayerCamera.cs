// Stand-in for the game's player camera (not the real game): follows its tracking target each LateUpdate (first or
// third person at cameraDistance, along its look rotation), or holds a replay override pose; keeps the field of view.
using Unity.Cinemachine;
using UnityEngine;

namespace Il2Cpp
{
    public partial class PlayerCamera
    {
        public static PlayerCamera Instance { get; private set; }

        public Camera Cam;
        public CinemachineCamera CinemachineCam;
        public Transform listenerTransform;
        public bool _isThirdPerson = true;
        public float cameraDistance = 5f;
        public float FieldOfView = 60f;
        public Quaternion LookRotation = Quaternion.identity;
        public Transform TrackingTarget;
        public float TrackingHeight;
        public bool HasReplayOverride;
        public Vector3 ReplayOverridePosition;
        public Quaternion ReplayOverrideRotation = Quaternion.identity;
        public float ReplayOverrideFov;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        private Transform View => Cam != null ? Cam.transform : transform;

        public void SetLookRotationInstant(Quaternion rotation) { LookRotation = rotation; }

        public void SetTrackingTarget(ICameraTarget target, bool instant) =>
            SetTrackingTarget(target != null ? target.transform : null, target != null ? target.CameraTargetHeight : 0f, instant);

        public void SetTrackingTarget(Transform target, float height, bool instant)
        {
            TrackingTarget = target;
            TrackingHeight = height;
            if (instant) Follow();
        }

        public void SetFOV(float fov)
        {
            FieldOfView = fov;
            if (Cam != null) Cam.fieldOfView = fov;
        }

        public void SetReplayOverride(Vector3 position, Quaternion rotation, float fov)
        {
            HasReplayOverride = true;
            ReplayOverridePosition = position;
            ReplayOverrideRotation = rotation;
            ReplayOverrideFov = fov;
        }

        public void ClearReplayOverride() { HasReplayOverride = false; }

        private void Follow()
        {
            Transform view = View;
            if (HasReplayOverride)
            {
                view.position = ReplayOverridePosition;
                view.rotation = ReplayOverrideRotation;
                if (Cam != null) Cam.fieldOfView = ReplayOverrideFov;
                return;
            }
            if (Cam != null) Cam.fieldOfView = FieldOfView;
            if (TrackingTarget == null) return;
            Vector3 pivot = TrackingTarget.position + Vector3.up * TrackingHeight;
            view.rotation = LookRotation;
            view.position = _isThirdPerson ? pivot - LookRotation * Vector3.forward * cameraDistance : pivot;
        }
    }
}
