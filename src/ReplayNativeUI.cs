using System.Collections.Generic;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UiText = UnityEngine.UI.Text;

namespace BeetleballReplayMod;

/// <summary>
/// Shows the replay's state on the game's own HUD while a replay plays: score, timer and sudden
/// death on the match controller, the HUD target's charge bars and cooldowns on the player HUD, a
/// nametag per beetle on the game's nametag layer, and the goal splash. Any HUD object that is
/// missing is skipped, and every game object it hides is remembered so Cleanup can restore it.
/// </summary>
internal sealed class ReplayNativeUI
{
    /// <summary>
    /// Nametags sit this far above the beetle's root; the splash stays up this many real seconds.
    /// </summary>
    private const float NametagHeight = 1.5f;
    private const float GoalSplashSeconds = 3f;
    /// <summary>
    /// The same blue and red as the goal markers on the control bar.
    /// </summary>
    private static readonly Color BlueColour = new Color(0.25f, 0.72f, 1f);
    private static readonly Color RedColour = new Color(1f, 0.28f, 0.22f);

    private sealed class PlayerRow
    {
        public ReplayEntityDescriptor Descriptor;
        public GameObject Root;
        public GameObject Tag;
        public UiText Label;
        public bool Visible;
        public Vector3 ScreenPosition;
    }

    private readonly Dictionary<int, PlayerRow> _rows = new();
    /// <summary>
    /// Keyed by instance id. Only the first seen state is stored, so Cleanup gives back the game's
    /// own state and not one set by the replay.
    /// </summary>
    private readonly Dictionary<int, (GameObject Target, bool Active)> _originalActive = new();
    private PlayerHUD? _hud;
    private MatchStateController? _match;
    private PlayerNametagsController? _nametags;
    private GameObject? _goalSplash;
    private UiText? _goalSplashLabel;
    private float _goalSplashUntil;
    private bool _goalSplashEnabled = true;
    private bool _namesDirty = true;
    private bool _coloursDirty = true;
    private bool _coloursSwapped;
    private bool _classIcons;

    public void Initialize(ReplayPlayback playback)
    {
        // A replay started from inside another one must not keep the old scene's objects.
        Cleanup(playback);
        _hud = FindSceneObject<PlayerHUD>();
        try { _match = MatchStateController.Instance; } catch { }
        if (_match == null) _match = FindSceneObject<MatchStateController>();
        _nametags = FindSceneObject<PlayerNametagsController>();
        _goalSplashEnabled = playback == null || playback.GoalSplashEnabled;
    }

    public void Tick(ReplayPlayback playback, int uiMode)
    {
        if (playback == null) return;
        // Modes 0 (with the control bar) and 1 show the HUD and the nametags, mode 2 only the
        // nametags and mode 3 nothing. The green screen shows none of them, so the key stays
        // clean.
        bool clean = playback.GreenScreen;
        ApplyMatchState(playback);
        ApplyPlayerHud(playback, uiMode <= 1 && !clean);
        SyncRows(playback);
        LayoutRows(playback, uiMode <= 2 && !clean);
        ApplyRowLayout();
        if (_goalSplash != null && Time.realtimeSinceStartup >= _goalSplashUntil) _goalSplash.SetActive(false);
    }

    public void Cleanup(ReplayPlayback playback)
    {
        DestroyRows();
        try { if (_goalSplash != null) UnityEngine.Object.Destroy(_goalSplash); } catch { }
        _goalSplash = null;
        _goalSplashLabel = null;
        foreach (var original in _originalActive.Values)
        {
            try { if (original.Target != null) original.Target.SetActive(original.Active); } catch { }
        }
        _originalActive.Clear();
        _hud = null;
        _match = null;
        _nametags = null;
        _namesDirty = true;
        _coloursDirty = true;
    }

    public void PlayGoal(TeamType scoringTeam)
    {
        if (!_goalSplashEnabled || _hud == null) return;
        // The splash follows the player colours, as the goal markers on the control bar do.
        int team = (int)scoringTeam;
        if (_coloursSwapped && (team == 1 || team == 2)) team = team == 1 ? 2 : 1;
        try
        {
            if (_goalSplash == null)
            {
                _goalSplash = new GameObject("ReplayGoalSplash");
                _goalSplash.transform.SetParent(_hud.transform, false);
                _goalSplashLabel = _goalSplash.AddComponent<UiText>();
            }
            _goalSplashLabel.text = team == 1 ? "BLUE GOAL!" : team == 2 ? "RED GOAL!" : "GOAL!";
            _goalSplashLabel.color = TeamColour(team);
            _goalSplash.transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.7f, 0f);
            _goalSplash.SetActive(true);
            _goalSplashUntil = Time.realtimeSinceStartup + GoalSplashSeconds;
        }
        catch { }
    }

    public void SetGoalSplashEnabled(bool enabled)
    {
        _goalSplashEnabled = enabled;
        // Turning the splash off also takes down one that is showing.
        if (!enabled && _goalSplash != null) _goalSplash.SetActive(false);
    }

    public void InvalidatePlayerNames() => _namesDirty = true;

    public void InvalidatePlayerNameColours() => _coloursDirty = true;

    public void RebuildPlayerRows(ReplayPlayback playback)
    {
        DestroyRows();
        if (playback != null) SyncRows(playback);
    }

    public void ApplyPostNativeNametagLayout(PlayerNametagsController? controller)
    {
        // The game's nametag pass may have moved or hidden the replay's tags, so the layout of the
        // last tick is put back. A controller first met here becomes the nametag layer.
        if (_nametags == null && controller != null) _nametags = controller;
        ApplyRowLayout();
    }

    public void ReleasePlaybackEntity(int replayId, GameObject root)
    {
        // The tag sits on the nametag layer, not under the root, so it goes with its entity and the
        // row is made again when the beetle comes back. A row following another root is left alone.
        if (!_rows.TryGetValue(replayId, out PlayerRow row) || (root != null && row.Root != null && row.Root != root)) return;
        try { if (row.Tag != null) UnityEngine.Object.Destroy(row.Tag); } catch { }
        _rows.Remove(replayId);
    }

    private void ApplyMatchState(ReplayPlayback playback)
    {
        ReplayFrame frame = playback.CurrentFrame;
        if (_match == null || frame == null) return;
        try
        {
            _match.BlueTeamScore = frame.BlueScore;
            _match.RedTeamScore = frame.RedScore;
            _match.MatchSecondsRemaining.Value = frame.MatchSecondsRemaining;
            _match.IsSuddenDeath = playback.IsSuddenDeathNow;
        }
        catch { }
    }

    /// <summary>
    /// Writes back what the recorder read from the HUD. With no HUD target (free camera) the
    /// player's bars and cooldowns are hidden.
    /// </summary>
    private void ApplyPlayerHud(ReplayPlayback playback, bool visible)
    {
        if (_hud == null) return;
        try
        {
            SetActive(_hud.gameObject, visible);
            if (!visible) return;
            bool hasTarget = playback.TryGetHudTarget(out ReplayEntityDescriptor target, out ReplayEntityState state);
            // The potato has no abilities to charge, so its charge bars stay hidden.
            bool charges = hasTarget && !playback.IsPotatoHudTarget(target);
            if (_hud.normalAbilityChargeBar != null)
            {
                SetActive(_hud.normalAbilityChargeBar.gameObject, charges);
                if (charges && _hud.normalAbilityChargeBar.fill != null) _hud.normalAbilityChargeBar.fill.fillAmount = state.NormalAbilityCharge;
            }
            if (_hud.ballAbilityChargeBar != null)
            {
                SetActive(_hud.ballAbilityChargeBar.gameObject, charges);
                if (charges && _hud.ballAbilityChargeBar.fill != null) _hud.ballAbilityChargeBar.fill.fillAmount = state.BallAbilityCharge;
            }
            // A cooldown of -1 was recorded from a hidden meter, so it hides the meter again.
            bool grab = hasTarget && state.GrabCooldown >= 0f;
            SetActive(_hud.grabCooldownParent, grab);
            if (grab && _hud.grabCooldownMeter != null) _hud.grabCooldownMeter.fillAmount = state.GrabCooldown;
            bool headbutt = hasTarget && state.HeadbuttCooldown >= 0f;
            SetActive(_hud.headbuttCooldownParent, headbutt);
            if (headbutt && _hud.headbuttCooldownFill != null) _hud.headbuttCooldownFill.fillAmount = state.HeadbuttCooldown;
        }
        catch { }
    }

    /// <summary>
    /// Makes a row for each beetle that exists and refreshes names and colours when they changed.
    /// A fresh row gets both at once.
    /// </summary>
    private void SyncRows(ReplayPlayback playback)
    {
        ReplayData data = playback.Data;
        if (data == null) return;
        bool icons = playback.ShowNametagClassIcons;
        if (icons != _classIcons) { _classIcons = icons; _namesDirty = true; }
        if (playback.PlayerNameColoursSwapped != _coloursSwapped) { _coloursSwapped = !_coloursSwapped; _coloursDirty = true; }
        for (int i = 0; i < data.Entities.Count; i++)
        {
            ReplayEntityDescriptor descriptor = data.Entities[i];
            if (descriptor.Kind != ReplayEntityKind.Beetle) continue;
            GameObject root = playback.GetEntityRoot(descriptor.ReplayId);
            bool fresh = false;
            if (!_rows.TryGetValue(descriptor.ReplayId, out PlayerRow row))
            {
                // Without a nametag layer, or before the beetle exists, there is nothing to show.
                if (root == null || _nametags == null) continue;
                row = CreateRow(descriptor);
                if (row == null) continue;
                fresh = true;
            }
            row.Root = root;
            try
            {
                if (fresh || _namesDirty) row.Label.text = NametagText(descriptor);
                if (fresh || _coloursDirty) row.Label.color = TeamColour(playback.GetDisplayTeam(descriptor.RecordedTeam));
            }
            catch { }
        }
        _namesDirty = false;
        _coloursDirty = false;
    }

    private void LayoutRows(ReplayPlayback playback, bool visible)
    {
        Camera camera = playback.Camera;
        // The own name is hidden only while looking through the recorded player's own view.
        bool hideOwn = playback.HideOwnNameInRecordedCamera && playback.CameraMode == ReplayCameraMode.Recorded && !playback.RecordedFreeLook;
        foreach (PlayerRow row in _rows.Values)
        {
            row.Visible = false;
            if (!visible || camera == null || row.Root == null || !row.Root.activeInHierarchy) continue;
            if (hideOwn && playback.IsRecordedLocalEntity(row.Descriptor)) continue;
            try
            {
                Vector3 viewport = camera.WorldToViewportPoint(row.Root.transform.position + Vector3.up * NametagHeight);
                // A point behind the camera has a negative depth and gets no nametag.
                if (viewport.z <= 0f) continue;
                row.ScreenPosition = new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, 0f);
                row.Visible = true;
            }
            catch { }
        }
    }

    private void ApplyRowLayout()
    {
        foreach (PlayerRow row in _rows.Values)
        {
            if (row.Tag == null) continue;
            try
            {
                if (row.Tag.activeSelf != row.Visible) row.Tag.SetActive(row.Visible);
                if (row.Visible) row.Tag.transform.position = row.ScreenPosition;
            }
            catch { }
        }
    }

    private PlayerRow CreateRow(ReplayEntityDescriptor descriptor)
    {
        try
        {
            var tag = new GameObject("ReplayNametag_" + descriptor.ReplayId);
            tag.transform.SetParent(_nametags.transform, false);
            var row = new PlayerRow { Descriptor = descriptor, Tag = tag, Label = tag.AddComponent<UiText>() };
            _rows[descriptor.ReplayId] = row;
            return row;
        }
        catch { return null; }
    }

    private void DestroyRows()
    {
        foreach (PlayerRow row in _rows.Values)
        {
            try { if (row.Tag != null) UnityEngine.Object.Destroy(row.Tag); } catch { }
        }
        _rows.Clear();
    }

    private string NametagText(ReplayEntityDescriptor descriptor)
    {
        string name = string.IsNullOrEmpty(descriptor.PlayerName) ? descriptor.Name : descriptor.PlayerName;
        // The mod has no class icon images, so the class shows as its name in front of the player.
        return _classIcons && descriptor.BeetleType >= 0 ? "[" + (BeetleType)descriptor.BeetleType + "] " + name : name;
    }

    private static Color TeamColour(int team) => team == 1 ? BlueColour : team == 2 ? RedColour : Color.white;

    /// <summary>
    /// Remembers the first state of an object it changes, so Cleanup can put it back.
    /// </summary>
    private void SetActive(GameObject target, bool active)
    {
        if (target == null || target.activeSelf == active) return;
        int id = target.GetInstanceID();
        if (!_originalActive.ContainsKey(id)) _originalActive[id] = (target, target.activeSelf);
        target.SetActive(active);
    }

    /// <summary>
    /// Returns the first active object of the type in a loaded scene, else the first inactive one.
    /// </summary>
    private static T FindSceneObject<T>() where T : Component
    {
        try
        {
            Il2CppReferenceArray<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>());
            T fallback = null;
            for (int i = 0; i < objects.Count; i++)
            {
                T candidate = objects[i] != null ? objects[i].TryCast<T>() : null;
                if (candidate == null || candidate.gameObject == null || !candidate.gameObject.scene.IsValid()) continue;
                if (candidate.gameObject.activeInHierarchy) return candidate;
                if (fallback == null) fallback = candidate;
            }
            return fallback;
        }
        catch { return null; }
    }
}
