// Stand-in for the game's HUD and menus (not the real game): the player HUD (score, timer, charge bars, cooldowns),
// the nametag layer, the pause menu, the loading screen manager and the input manager. Plain state holders whose
// texts and active flags can be read back; nothing is drawn.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public partial class AbilityChargeBar : MonoBehaviour
    {
        public Image fill;
    }

    public partial class PlayerHUD
    {
        public Text blueScoreText;
        public Text redScoreText;
        public Text timerText;
        public AbilityChargeBar normalAbilityChargeBar;
        public AbilityChargeBar ballAbilityChargeBar;
        public GameObject grabCooldownParent;
        public Image grabCooldownMeter;
        public GameObject headbuttCooldownParent;
        public Image headbuttCooldownFill;

        // Shows the match controller's score and clock (m:ss, or SUDDEN DEATH).
        private void LateUpdate()
        {
            MatchStateController match = MatchStateController.Instance;
            if (match == null) return;
            if (blueScoreText != null) blueScoreText.text = match.BlueTeamScore.ToString();
            if (redScoreText != null) redScoreText.text = match.RedTeamScore.ToString();
            if (timerText == null) return;
            int seconds = Mathf.Max(0, match.MatchSecondsRemaining.Value);
            timerText.text = match.IsSuddenDeath ? "SUDDEN DEATH" : (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }
    }

    public partial class PlayerNametagsController
    {
        public partial class Nametag
        {
            public Transform player;
            public Text label;
        }

        public readonly List<Nametag> nametags = new List<Nametag>();
        public Camera cam;
        public float heightOffset = 1.5f;

        // Puts each nametag at its player's screen point (hidden while the player is behind the camera).
        private void PositionNametags()
        {
            Camera view = cam != null ? cam : Camera.main;
            if (view == null) return;
            foreach (Nametag tag in nametags)
            {
                if (tag == null || tag.label == null || tag.player == null) continue;
                Vector3 viewport = view.WorldToViewportPoint(tag.player.position + Vector3.up * heightOffset);
                bool visible = viewport.z > 0f;
                if (tag.label.gameObject.activeSelf != visible) tag.label.gameObject.SetActive(visible);
                if (visible) tag.label.transform.position = new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, 0f);
            }
        }
    }

    public partial class PauseMenu
    {
        public GameObject panelRoot;

        public bool IsOpen => panelRoot != null && panelRoot.activeSelf;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) ToggleMenu();
        }
    }

    public partial class LoadingScreenManager
    {
        public static LoadingScreenManager Instance { get; private set; }

        public GameObject loadingScreenPrefab;
        public string[] _cycledLoadingTips = new string[0];
        public Il2CppReferenceArray<GameObject> loadingScreenGroups = new Il2CppReferenceArray<GameObject>(0);
        public GameObject ActiveLoadingScreen;
        public string ActiveStatus = string.Empty;
        private Il2CppSystem.Func<bool> _isComplete;

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        // Shows a copy of the loading screen with the status until isComplete answers true.
        public void StartLoadingScreen(string status, Il2CppSystem.Func<bool> isComplete, Il2CppSystem.Object onShown, Il2CppSystem.Object onComplete, Il2CppSystem.Object background, Il2CppSystem.Object tip)
        {
            CancelActiveLoadingScreen();
            ActiveStatus = status ?? string.Empty;
            _isComplete = isComplete;
            if (loadingScreenPrefab == null) return;
            ActiveLoadingScreen = Instantiate(loadingScreenPrefab);
            DontDestroyOnLoad(ActiveLoadingScreen);
            ActiveLoadingScreen.SetActive(true);
            Text label = ActiveLoadingScreen.GetComponentInChildren<Text>(true);
            if (label != null) label.text = ActiveStatus;
        }

        public void CancelActiveLoadingScreen()
        {
            if (ActiveLoadingScreen != null) Destroy(ActiveLoadingScreen);
            ActiveLoadingScreen = null;
            ActiveStatus = string.Empty;
            _isComplete = null;
        }

        private void Update()
        {
            if (_isComplete != null && _isComplete()) CancelActiveLoadingScreen();
        }
    }

    public partial class PlayerInputManager
    {
        public partial class InputControls
        {
            public partial class ActionSet
            {
                public bool enabled;

                public void Enable() { enabled = true; }
            }

            public ActionSet m_Actions = new ActionSet();
        }

        public static InputControls Controls { get; set; }

        private void Awake() { if (Controls == null) Controls = new InputControls(); }
    }
}
