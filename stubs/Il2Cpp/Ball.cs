// Stand-in for the game's dung ball and its attachments (not the real game): size, state flags, effect
// references and the attachment controller, as plain state holders.
using System.Collections.Generic;
using Il2CppHighlightPlus;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.VFX;

namespace Il2Cpp
{
    public partial class DungBallDataSO : ScriptableObject
    {
        /// <summary>
        /// DungBall reads its size from its networked value and counts as max size only when Data
        /// is set. Each size change sets the renderer's shared material from Data, and the outline
        /// flag switches the highlight component. The attachments controller copies its configured
        /// table in Awake and starts with no active attachments.
        /// </summary>
        public int MaxSize;
        public int ScoreableSize;
        public float MeshEffectTimeToMax;
        public Material MeshEffectMaterialGlobal;
        public Material MeshEffectMaterialGoldGlobal;
        public Material DefaultMat;
        public Material ScoreableMat;
    }

    public partial class DungBall
    {
        public static int ShaderPropertyDecalBlend = 1;

        public DungBallDataSO Data;
        public NetworkVariable<int> _currentSize = new NetworkVariable<int>();
        public NetworkVariable<ulong> BallHandlerNetworkObjId = new NetworkVariable<ulong>();
        public MeshRenderer MeshRenderer;
        public GameObject ModelRoot;
        public Transform meshEffectParent;
        public VisualEffect[] rollingVFX = new VisualEffect[0];
        public MeshRenderer[] meshEffects = new MeshRenderer[0];
        public HighlightEffect highlightEffect;
        public DecalProjector groundIndicator;
        public Material _effectMaterialInstance;
        public Material _effectMaterialGoldInstance;
        public float _effectTime;
        public float Radius = 0.5f;
        public float CameraTargetHeight;
        public Vector3 GroundNormal = Vector3.up;
        public bool IsGrounded;
        public bool IsInPossession;
        public bool IsStunned;
        public bool IsExploding;
        public bool IsHidden;
        public bool IsShaking;
        public bool OutlineEnabled;

        public int Size => _currentSize.Value;
        public bool IsMaxSize => Data != null && Size >= Data.MaxSize;

        public void HideBall(bool hide)
        {
            IsHidden = hide;
            if (MeshRenderer != null) MeshRenderer.enabled = !hide;
        }

        // Swaps the ball's material when the size crosses the scoreable size.
        public void OnSizeChangedHandler(int previousSize, int newSize)
        {
            if (Data != null && MeshRenderer != null) MeshRenderer.sharedMaterial = newSize >= Data.ScoreableSize ? Data.ScoreableMat : Data.DefaultMat;
        }

        public void StartShaking_ClientRpc() { IsShaking = true; }
        public void SetOutlineEnabled(bool on) { OutlineEnabled = on; RefreshOutlineEffect(); }
        public void RefreshOutlineEffect() { if (highlightEffect != null) highlightEffect.enabled = OutlineEnabled; }

        private void Awake() { NetworkVariables.MakeOwn(this); }
    }

    public partial class DungBallAttachmentsController
    {
        public enum AttachmentType { Spiky = 0, Thruster = 1, CyborgScopeActive = 2 }

        public Dictionary<AttachmentType, DungBallAttachmentSO> attachmentsDictionary = new Dictionary<AttachmentType, DungBallAttachmentSO>();
        public Dictionary<AttachmentType, DungBallAttachmentSO> ActiveAttachments = new Dictionary<AttachmentType, DungBallAttachmentSO>();
        private Dictionary<AttachmentType, float> _remaining = new Dictionary<AttachmentType, float>();

        public bool HasAttachment(AttachmentType type) => ActiveAttachments.ContainsKey(type);

        public void RemoveAllAttachmentsLocal()
        {
            foreach (AttachmentType type in new List<AttachmentType>(ActiveAttachments.Keys)) RemoveAttachmentLocal(type);
        }

        // Counts every attachment's remaining time down; expired ones are removed.
        public void UpdateAttachmentsProgress(float deltaTime)
        {
            foreach (AttachmentType type in new List<AttachmentType>(_remaining.Keys))
            {
                _remaining[type] -= deltaTime;
                if (_remaining[type] <= 0f) RemoveAttachmentLocal(type);
            }
        }

        private void Awake()
        {
            attachmentsDictionary = new Dictionary<AttachmentType, DungBallAttachmentSO>(attachmentsDictionary);
            ActiveAttachments = new Dictionary<AttachmentType, DungBallAttachmentSO>();
            _remaining = new Dictionary<AttachmentType, float>();
        }
    }

    public partial class DungBallAttachmentSO
    {
        public GameObject attachmentVisualPrefab;
    }

    public partial class DungBallAttachmentSO_Thruster
    {
        public BeetleClass_Cyborg _creatorCyborg;
        public ulong creatorClientId;

        // Finds the cyborg beetle owned by the creating client.
        public void TryResolveCreatorCyborg()
        {
            foreach (BeetleClass_Cyborg cyborg in Object.FindObjectsOfType<BeetleClass_Cyborg>())
            {
                if (cyborg.OwnerClientId != creatorClientId) continue;
                _creatorCyborg = cyborg;
                return;
            }
        }
    }
}
