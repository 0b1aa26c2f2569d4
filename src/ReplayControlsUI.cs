/*
 * Draws the replay's on-screen interface with Unity's immediate-mode GUI. It has three parts: a
 * bottom timeline panel with play state, a seek bar, goal and bookmark markers and key-hint pills;
 * a centred focus-camera offset editor; and a draggable "More" panel whose main page of toggles
 * can be swapped for sub-pages for names, smoothing, camera pathing and cosmetics. Nearly every
 * value shown is read from the ReplayPlayback given to the constructor on each GUI pass, and
 * changes go straight back to it. The class itself holds only menu visibility, page and player
 * indices, a cached cosmetic list, and half-typed text. The Handle*Input methods collect typed
 * characters from the legacy Input API into those buffers, which are parsed only when Enter
 * commits them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BeetleballReplayMod;

internal sealed class ReplayControlsUI
{
    /// <summary>
    /// The single source of replay state. Sliders, toggles and labels query it afresh on every GUI
    /// pass, so nothing here goes stale when the playback changes a setting itself. The cosmetic
    /// option list is the one exception.
    /// </summary>
    private readonly ReplayPlayback _playback;
    /// <summary>
    /// All GUIStyle fields stay null until InitializeStyles fills them on the first draw call and
    /// sets _stylesReady. That is why every public Draw method checks the flag before touching a
    /// style.
    /// </summary>
    private GUIStyle _panelStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _centerStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _trackStyle;
    private GUIStyle _fillStyle;
    private GUIStyle _solidStyle;
    private GUIStyle _buttonStyle;
    private GUIStyle _toggleOnStyle;
    private GUIStyle _controlPillStyle;
    private GUIStyle _controlKeyStyle;
    private GUIStyle _moreControlPillStyle;
    private GUIStyle _moreControlKeyStyle;
    private GUIStyle _moreControlLabelStyle;
    private bool _stylesReady;
    /// <summary>
    /// Shrink factor for the bottom key-hint pills, recomputed on each timeline draw from the panel
    /// width. At 1 the pills use their nominal widths.
    /// </summary>
    private float _controlScale = 1f;
    /// <summary>
    /// -1 when no offset box is in edit mode. 0, 1 or 2 selects the X, Y or Z component that
    /// CommitOffsetNumber overwrites.
    /// </summary>
    private int _editingOffsetAxis = -1;
    private string _offsetNumberBuffer = string.Empty;
    /// <summary>
    /// Each More-panel text field pairs an editing flag with a buffer of raw typed text. The buffer
    /// is parsed only when Enter commits it, so partial input such as "1." never reaches the
    /// playback.
    /// </summary>
    private bool _editingInactiveSeconds;
    private string _inactiveSecondsBuffer = string.Empty;
    private bool _editingCustomSpeed;
    private string _customSpeedBuffer = string.Empty;
    /// <summary>
    /// DrawOtherMenu checks these sub-page flags in this order and draws only the first one that is
    /// set, in place of the main page.
    /// </summary>
    private bool _showPlayerNames;
    private bool _showSmoothing;
    private bool _showCameraPathing;
    private bool _showCosmetics;
    private bool _showRapidCosmetics;
    private int _cosmeticPlayerIndex;
    private int _cosmeticTypeIndex;
    private int _cosmeticPage;
    private int _rapidCosmeticPlayerIndex;
    /// <summary>
    /// Copy of the options for _cachedCosmeticPlayer and _cachedCosmeticType. It is refilled only
    /// when that pair changes or a cosmetic is applied, not on every GUI pass.
    /// </summary>
    private readonly List<ReplayCosmeticOption> _cosmeticOptions = new List<ReplayCosmeticOption>();
    private ReplayEntityDescriptor _cachedCosmeticPlayer;
    private CosmeticType _cachedCosmeticType;
    /// <summary>
    /// Player whose name box is being typed into, or null. DrawPlayerNamesMenu matches it against
    /// the list entries by reference.
    /// </summary>
    private ReplayEntityDescriptor _editingPlayer;
    private string _playerNameBuffer = string.Empty;
    private int _playerNamePage;
    /// <summary>
    /// The More panel's rect persists between frames so a drag can move it. _otherPanelPositioned
    /// stays false until the first draw centres the panel. _otherPanelDragOffset is the cursor's
    /// distance from the panel's top-left corner when the drag began.
    /// </summary>
    private Rect _otherPanelRect;
    private bool _otherPanelPositioned;
    private bool _draggingOtherPanel;
    private Vector2 _otherPanelDragOffset;
    /// <summary>
    /// -1 when no path box is being edited. 0–3 are Time, X, Y, Z of point A and 4–7 the same for
    /// point B; these are the numbers passed to the playback's path getter and setter.
    /// </summary>
    private int _editingCameraPathField = -1;
    private string _cameraPathValueBuffer = string.Empty;

    public ReplayControlsUI(ReplayPlayback playback)
    {
        _playback = playback;
    }

    /// <summary>
    /// ToggleFocusOffsetMenu and ToggleOtherMenu each hide the other panel, so opening one through
    /// them closes the other.
    /// </summary>
    public bool OffsetMenuVisible { get; private set; }
    public bool OtherMenuVisible { get; private set; }
    /// <summary>
    /// True while any text box in either menu owns the keyboard. HandleOtherMenuInput does nothing
    /// unless it is set, and the More panel's footer hint switches on it.
    /// </summary>
    public bool IsTextEditing => _editingOffsetAxis >= 0 || _editingInactiveSeconds
        || _editingCustomSpeed || _editingCameraPathField >= 0 || _editingPlayer != null;

    /// <summary>
    /// Does nothing when the playback reports that the focused camera cannot be offset. Otherwise
    /// it hides the More panel and flips the offset panel, dropping any half-typed axis value in
    /// both directions, so a reopened panel starts with no box in edit mode.
    /// </summary>
    public void ToggleFocusOffsetMenu()
    {
        if (!_playback.CanOffsetFocusedCamera)
            return;
        OtherMenuVisible = false;
        OffsetMenuVisible = !OffsetMenuVisible;
        _editingOffsetAxis = -1;
        _offsetNumberBuffer = string.Empty;
    }

    /// <summary>
    /// Closes the offset editor, flips the More panel and tells the playback the new state through
    /// SetMenuOpen. On closing it also drops every sub-page flag and text edit without committing,
    /// so reopening lands on the main page with nothing in edit mode.
    /// </summary>
    public void ToggleOtherMenu()
    {
        OffsetMenuVisible = false;
        _editingOffsetAxis = -1;
        _offsetNumberBuffer = string.Empty;
        OtherMenuVisible = !OtherMenuVisible;
        _playback.SetMenuOpen(OtherMenuVisible);
        if (!OtherMenuVisible)
        {
            _editingInactiveSeconds = false;
            _inactiveSecondsBuffer = string.Empty;
            _editingCustomSpeed = false;
            _customSpeedBuffer = string.Empty;
            _showPlayerNames = false;
            _showSmoothing = false;
            _showCameraPathing = false;
            _showCosmetics = false;
            _showRapidCosmetics = false;
            _editingPlayer = null;
            _playerNameBuffer = string.Empty;
            _editingCameraPathField = -1;
            _cameraPathValueBuffer = string.Empty;
        }
    }

    /// <summary>
    /// Unconditional close, used by every Close button and after a camera path starts. It clears
    /// the same state as closing through ToggleOtherMenu, but only notifies the playback while the
    /// playback is still active.
    /// </summary>
    public void CloseOtherMenu()
    {
        OtherMenuVisible = false;
        _editingInactiveSeconds = false;
        _inactiveSecondsBuffer = string.Empty;
        _editingCustomSpeed = false;
        _customSpeedBuffer = string.Empty;
        _showPlayerNames = false;
        _showSmoothing = false;
        _showCameraPathing = false;
        _showCosmetics = false;
        _showRapidCosmetics = false;
        _editingPlayer = null;
        _playerNameBuffer = string.Empty;
        _editingCameraPathField = -1;
        _cameraPathValueBuffer = string.Empty;
        if (_playback.IsActive)
            _playback.SetMenuOpen(false);
    }

    /// <summary>
    /// Ends every More-panel text edit without committing and empties the buffers. Sub-page flags
    /// and the offset editor are left untouched, so the current page stays open.
    /// </summary>
    public void CancelOtherTextEditing()
    {
        _editingInactiveSeconds = false;
        _inactiveSecondsBuffer = string.Empty;
        _editingCustomSpeed = false;
        _customSpeedBuffer = string.Empty;
        _editingPlayer = null;
        _playerNameBuffer = string.Empty;
        _editingCameraPathField = -1;
        _cameraPathValueBuffer = string.Empty;
    }

    public void CloseFocusOffsetMenu()
    {
        OffsetMenuVisible = false;
        _editingOffsetAxis = -1;
        _offsetNumberBuffer = string.Empty;
    }

    /// <summary>
    /// Feeds this frame's typed characters into the offset buffer while an axis box is in edit
    /// mode. Input.inputString can hold several characters in one frame, and each is handled in
    /// order. Backspace removes the last character, while digits, minus, dot and comma are appended
    /// up to 8 characters. Everything else, including letters, is dropped.
    /// </summary>
    public void HandleFocusOffsetInput()
    {
        if (!OffsetMenuVisible || _editingOffsetAxis < 0)
            return;
        string input = Input.inputString;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '\b')
            {
                if (_offsetNumberBuffer.Length > 0)
                    _offsetNumberBuffer = _offsetNumberBuffer.Substring(0, _offsetNumberBuffer.Length - 1);
            }
            else if (((c >= '0' && c <= '9') || c == '-' || c == '.' || c == ',')
                && _offsetNumberBuffer.Length < 8)
            {
                // A comma becomes a dot because CommitOffsetNumber parses with the invariant
                // culture, which would reject "1,5"; stored as "1.5" it parses to 1.5. The filter
                // does not check the shape of the number, so "--1" is accepted here and fails only
                // at commit.
                _offsetNumberBuffer += c == ',' ? '.' : c;
            }
        }
        // Enter is checked after the characters, so digits typed in the same frame as Enter are
        // part of the committed value.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            CommitOffsetNumber();
    }

    /// <summary>
    /// Routes this frame's typed characters to whichever More-panel field is in edit mode, then
    /// commits that field on Enter. Name editing accepts free text. The speed, seconds and camera
    /// path fields accept only number characters, each with its own length cap.
    /// </summary>
    public void HandleOtherMenuInput()
    {
        if (!OtherMenuVisible || !IsTextEditing)
            return;

        string input = Input.inputString;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // Backspace trims one buffer per press, checked in the order name, speed, seconds,
            // camera path. The continue stops it from falling through to the character filters
            // below.
            if (c == '\b')
            {
                if (_editingPlayer != null && _playerNameBuffer.Length > 0)
                {
                    _playerNameBuffer = _playerNameBuffer.Substring(0, _playerNameBuffer.Length - 1);
                }
                else if (_editingCustomSpeed && _customSpeedBuffer.Length > 0)
                {
                    _customSpeedBuffer = _customSpeedBuffer.Substring(0, _customSpeedBuffer.Length - 1);
                }
                else if (_editingInactiveSeconds && _inactiveSecondsBuffer.Length > 0)
                {
                    _inactiveSecondsBuffer = _inactiveSecondsBuffer.Substring(0, _inactiveSecondsBuffer.Length - 1);
                }
                else if (_editingCameraPathField >= 0 && _cameraPathValueBuffer.Length > 0)
                {
                    _cameraPathValueBuffer =
                        _cameraPathValueBuffer.Substring(0, _cameraPathValueBuffer.Length - 1);
                }
                continue;
            }

            // Name editing accepts any printable character, rejecting control codes below 32 and
            // DEL, and caps the name at 32 characters. It is checked before the numeric filter, so
            // digits typed into a name never reach the number buffers.
            if (_editingPlayer != null && c >= 32 && c != 127)
            {
                if (_playerNameBuffer.Length < 32)
                    _playerNameBuffer += c;
                continue;
            }

            // Outside name editing only digits, dot and comma pass. A minus sign is allowed only
            // for camera path fields, so custom speed and inactive seconds can never be typed as
            // negative.
            bool number = (c >= '0' && c <= '9') || c == '.' || c == ','
                || (c == '-' && _editingCameraPathField >= 0);
            if (!number)
                continue;
            // Caps are 6 characters for speed, 7 for seconds and 12 for a camera path value. Once
            // the edited buffer is full, further characters are dropped. Commas become dots here
            // for the same invariant-culture parse as the offset buffer.
            if (_editingCustomSpeed && _customSpeedBuffer.Length < 6)
            {
                _customSpeedBuffer += c == ',' ? '.' : c;
            }
            else if (_editingInactiveSeconds && _inactiveSecondsBuffer.Length < 7)
            {
                _inactiveSecondsBuffer += c == ',' ? '.' : c;
            }
            else if (_editingCameraPathField >= 0 && _cameraPathValueBuffer.Length < 12)
            {
                _cameraPathValueBuffer += c == ',' ? '.' : c;
            }
        }

        // Enter commits a single field, in the order name, speed, camera path, seconds.
        // CommitInactiveSeconds returns at once when its field is not in edit mode, so the final
        // branch changes nothing if no seconds edit is under way.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (_editingPlayer != null)
                CommitPlayerName();
            else if (_editingCustomSpeed)
                CommitCustomSpeed();
            else if (_editingCameraPathField >= 0)
                CommitCameraPathValue();
            else
                CommitInactiveSeconds();
        }
    }

    /// <summary>
    /// Draws only the bottom timeline panel. While the playback is inactive nothing is drawn and
    /// the styles are not even built.
    /// </summary>
    public void Draw()
    {
        if (!_playback.IsActive)
            return;
        if (!_stylesReady) InitializeStyles();

        DrawTimelineAndControls();
    }

    /// <summary>
    /// Draws the offset editor. If the focus changes so the camera can no longer be offset, the
    /// panel closes itself instead of drawing. The offset is read, passed through the three rows
    /// and written back on every GUI pass, so a drag on any row reaches the playback in the same
    /// pass.
    /// </summary>
    public void DrawFocusOffsetMenu()
    {
        if (!OffsetMenuVisible || !_playback.IsActive)
            return;
        if (!_playback.CanOffsetFocusedCamera)
        {
            CloseFocusOffsetMenu();
            return;
        }
        if (!_stylesReady) InitializeStyles();

        // A fixed 590×336 panel centred on screen; on a 1920×1080 screen its corner is at (665,
        // 372).
        Rect panel = new Rect((Screen.width - 590f) * 0.5f, (Screen.height - 336f) * 0.5f, 590f, 336f);
        DrawPanel(panel);
        GUI.Label(new Rect(panel.x + 22f, panel.y + 14f, panel.width - 44f, 32f),
            "FOCUS CAMERA OFFSET", _titleStyle);
        GUI.Label(new Rect(panel.x + 22f, panel.y + 47f, panel.width - 44f, 24f),
            "Target-orientation offset; only active while spectating a beetle or ball.", _centerStyle);

        Vector3 offset = _playback.FocusCameraOffset;
        offset.x = DrawOffsetRow(panel, 0, "X  sideways", offset.x);
        offset.y = DrawOffsetRow(panel, 1, "Y  vertical", offset.y);
        offset.z = DrawOffsetRow(panel, 2, "Z  forward / back", offset.z);
        _playback.SetFocusCameraOffset(offset);

        string smoothingLabel = _playback.FocusOffsetSmoothing
            ? "Orientation smoothing: ON"
            : "Orientation smoothing: OFF";
        Rect smoothingRect = new Rect(panel.x + 170f, panel.y + 239f, 250f, 34f);
        if (GUI.Button(smoothingRect, smoothingLabel, _buttonStyle))
            _playback.ToggleFocusOffsetSmoothing();

        Rect resetRect = new Rect(panel.x + 22f, panel.yMax - 48f, 112f, 30f);
        if (GUI.Button(resetRect, "Reset", _buttonStyle))
        {
            // Reset zeros all three axes together and leaves edit mode. The old buffer is harmless
            // because clicking a box refills it.
            _playback.SetFocusCameraOffset(Vector3.zero);
            _editingOffsetAxis = -1;
        }

        GUI.Label(new Rect(panel.x + 150f, panel.yMax - 48f, 280f, 30f),
            _editingOffsetAxis >= 0 ? "Type a number, then press Enter" : "Click a number box to type an exact value",
            _centerStyle);

        Rect closeRect = new Rect(panel.xMax - 134f, panel.yMax - 48f, 112f, 30f);
        if (GUI.Button(closeRect, "Close (U)", _buttonStyle))
            CloseFocusOffsetMenu();
    }

    /// <summary>
    /// Draws the draggable More panel: 560 px wide and up to 760 px tall, shrinking on short
    /// screens to leave 36 px. Dragging is processed before anything is drawn, so the panel and its
    /// controls use the new position in the same pass. If a sub-page flag is set, that page
    /// replaces the main content and the method returns.
    /// </summary>
    public void DrawOtherMenu()
    {
        if (!OtherMenuVisible || !_playback.IsActive)
            return;
        if (!_stylesReady)
            InitializeStyles();

        float panelWidth = 560f;
        // On a 720 px tall screen the panel is 684 px tall and all footer rows move up with it,
        // since they are placed from yMax.
        float panelHeight = Mathf.Min(760f, Screen.height - 36f);
        if (!_otherPanelPositioned)
            RecenterOtherPanel(panelWidth, panelHeight);

        _otherPanelRect.width = panelWidth;
        _otherPanelRect.height = panelHeight;
        HandleOtherPanelDrag(_otherPanelRect);
        Rect panel = _otherPanelRect;
        DrawPanel(panel);
        if (_showPlayerNames)
        {
            DrawPlayerNamesMenu(panel);
            return;
        }
        if (_showSmoothing)
        {
            DrawSmoothingMenu(panel);
            return;
        }
        if (_showCameraPathing)
        {
            DrawCameraPathingMenu(panel);
            return;
        }
        if (_showCosmetics)
        {
            DrawCosmeticsMenu(panel);
            return;
        }
        if (_showRapidCosmetics)
        {
            DrawRapidCosmeticsMenu(panel);
            return;
        }
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f), "MORE", _titleStyle);
        GUI.Label(new Rect(panel.x + 22f, panel.y + 50f, panel.width - 44f, 25f),
            "Replay presentation controls", _centerStyle);

        // Two columns inside 42 px side margins with a 10 px gap. For the 560 px panel each column
        // is (560 − 84 − 10) / 2 = 233 px, and the right column starts 243 px after the left.
        float half = (panel.width - 84f - 10f) * 0.5f;
        float leftX = panel.x + 42f;
        float rightX = leftX + half + 10f;
        float y = panel.y + 82f;

        GUI.Label(new Rect(leftX, y, panel.width - 84f, 24f), "VISIBILITY", _labelStyle);
        y += 28f;
        if (GUI.Button(new Rect(leftX, y, half, 34f), _playback.GoldBallsOnly ? "Gold balls only: ON" : "Gold balls only: OFF", ToggleStyle(_playback.GoldBallsOnly)))
            _playback.ToggleGoldBallsOnly();
        // This toggle is 94 px narrower than a column, so the 88 px seconds box fits at the right
        // end of the same column with a 6 px gap.
        if (GUI.Button(new Rect(rightX, y, half - 94f, 34f), _playback.HideInactiveGoldBalls ? "Hide inactive gold: ON" : "Hide inactive gold: OFF", ToggleStyle(_playback.HideInactiveGoldBalls)))
            _playback.ToggleInactiveGoldBalls();
        // While editing, the box shows the raw buffer followed by a "|" caret. Otherwise it shows
        // the stored value with at most two decimals, so 2.5 appears as "2.5 s" and 3 as "3 s".
        string seconds = _editingInactiveSeconds
            ? _inactiveSecondsBuffer + "|"
            : _playback.InactiveGoldBallSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " s";
        if (GUI.Button(new Rect(rightX + half - 88f, y, 88f, 34f), seconds, _controlKeyStyle))
        {
            // Clicking starts the edit pre-filled with the current value in invariant form and
            // clears the speed edit, so typed digits go to this buffer alone.
            _editingInactiveSeconds = true;
            _editingCustomSpeed = false;
            _inactiveSecondsBuffer = _playback.InactiveGoldBallSeconds
                .ToString("0.##", CultureInfo.InvariantCulture);
        }

        y += 40f;
        if (GUI.Button(new Rect(leftX, y, half, 34f), _playback.HideOwnNameInRecordedCamera ? "Own Recorded name: HIDDEN" : "Own Recorded name: SHOWN", ToggleStyle(_playback.HideOwnNameInRecordedCamera)))
            _playback.ToggleOwnNameInRecordedCamera();
        if (GUI.Button(new Rect(rightX, y, half, 34f), _playback.ShowNametagClassIcons ? "Class icons: ON" : "Class icons: OFF", ToggleStyle(_playback.ShowNametagClassIcons)))
            _playback.ToggleNametagClassIcons();

        y += 40f;
        if (GUI.Button(new Rect(leftX, y, half, 34f), _playback.ShowPlayerTeamOutlines ? "Team outlines: ON" : "Team outlines: OFF", ToggleStyle(_playback.ShowPlayerTeamOutlines)))
            _playback.TogglePlayerTeamOutlines();
        // (233 − 6) / 2 = 113.5 px, splitting the right column into the Goals and Scenery buttons
        // with a 6 px gap.
        float subHalf = (half - 6f) * 0.5f;
        if (GUI.Button(new Rect(rightX, y, subHalf, 34f), _playback.HideGoalsInGreenScreen ? "Goals: HIDDEN" : "Goals: SHOWN", ToggleStyle(_playback.HideGoalsInGreenScreen)))
            _playback.ToggleGoalsInGreenScreen();
        // The scenery setting belongs to the mod instance rather than the playback. With no
        // instance the button still draws as ON, because GUI.Button is evaluated before the null
        // check, but a click changes nothing. After a toggle the playback is asked to re-apply its
        // green-screen options.
        BeetleballReplayMod modForScenery = BeetleballReplayMod.Instance;
        bool keepScenery = modForScenery == null || modForScenery.KeepGoalScenery;
        if (GUI.Button(new Rect(rightX + subHalf + 6f, y, subHalf, 34f), keepScenery ? "Scenery: ON" : "Scenery: OFF", ToggleStyle(keepScenery)) && modForScenery != null)
        {
            modForScenery.ToggleKeepGoalScenery();
            _playback.RefreshGreenScreenOptions();
        }

        y += 40f;
        if (GUI.Button(new Rect(leftX, y, half, 34f), _playback.DisableAutomaticBallFocus ? "Disable auto ball switch: ON" : "Disable auto ball switch: OFF", ToggleStyle(_playback.DisableAutomaticBallFocus)))
            _playback.ToggleDisableAutomaticBallFocus();
        if (GUI.Button(new Rect(rightX, y, half, 34f), _playback.BallsOnlyFocus ? "Ball-only spectating: ON" : "Ball-only spectating: OFF", ToggleStyle(_playback.BallsOnlyFocus)))
            _playback.ToggleBallsOnlyFocus();

        y += 48f;
        GUI.Label(new Rect(leftX, y, panel.width - 84f, 24f), "COLOURS AND GOAL UI", _labelStyle);
        y += 28f;
        if (GUI.Button(new Rect(leftX, y, half, 34f), _playback.PlayerNameColoursSwapped ? "Player colours: SWAPPED" : "Player colours: NORMAL", ToggleStyle(_playback.PlayerNameColoursSwapped)))
            _playback.TogglePlayerNameColours();
        if (GUI.Button(new Rect(rightX, y, half, 34f), _playback.GoalColoursSwapped ? "Goal/map colours: SWAPPED" : "Goal/map colours: NORMAL", ToggleStyle(_playback.GoalColoursSwapped)))
            _playback.ToggleGoalColours();

        y += 40f;
        if (GUI.Button(new Rect(leftX, y, half, 34f), _playback.GoalSplashEnabled ? "Blue Goal / Red Goal splash: ON" : "Blue Goal / Red Goal splash: OFF", ToggleStyle(_playback.GoalSplashEnabled)))
            _playback.ToggleGoalSplash();
        if (GUI.Button(new Rect(rightX, y, half, 34f), _playback.ExperimentalEarlyGoalDetection ? "Experimental early goal FX: ON" : "Experimental early goal FX: OFF", ToggleStyle(_playback.ExperimentalEarlyGoalDetection)))
            _playback.ToggleExperimentalEarlyGoalDetection();

        y += 48f;
        GUI.Label(new Rect(leftX, y, panel.width - 84f, 24f), "CAMERA AND PLAYBACK", _labelStyle);
        y += 28f;
        // Shows the buffer while typing, the current speed with up to three decimals once a custom
        // speed is active, and the "Set speed" prompt otherwise.
        string speedText = _editingCustomSpeed
            ? _customSpeedBuffer + "|"
            : (_playback.CustomSpeedActive
                ? _playback.Speed.ToString("0.###") + "x"
                : "Set speed");
        GUI.Label(new Rect(leftX, y, half - 92f, 34f), "Custom speed", _labelStyle);
        if (GUI.Button(new Rect(leftX + half - 92f, y, 92f, 34f), speedText, _controlKeyStyle))
        {
            _editingCustomSpeed = true;
            _editingInactiveSeconds = false;
            // The buffer is pre-filled with the speed in effect, so pressing Enter without typing
            // re-applies the same value as a custom speed.
            _customSpeedBuffer = _playback.Speed.ToString("0.###", CultureInfo.InvariantCulture);
        }
        if (GUI.Button(new Rect(rightX, y, half, 34f), _playback.RemoveFovStretching ? "FOV stretching: REMOVED" : "FOV stretching: RECORDED", ToggleStyle(_playback.RemoveFovStretching)))
            _playback.ToggleRemoveFovStretching();

        y += 42f;
        DrawReplayFovRow(panel, y);
        y += 42f;
        DrawSoftCameraSmoothingRow(panel, y);
        y += 42f;
        DrawCameraMovementSpeedRow(panel, y);
        y += 42f;
        // A three-column row with two 6 px gaps; each column is a third of the width.
        float columnWidth = (panel.width - 84f - 12f) / 3f;
        if (GUI.Button(new Rect(leftX, y, columnWidth, 34f), _playback.ScrollWheelControlsCameraSpeed ? "Wheel: camera speed" : "Wheel: focus distance", ToggleStyle(_playback.ScrollWheelControlsCameraSpeed)))
            _playback.ToggleScrollWheelCameraSpeed();
        // Opening a sub-page cancels any main-page edit. Without that, a half-typed speed or
        // seconds value hidden behind the sub-page could still be committed by Enter there.
        if (GUI.Button(new Rect(leftX + columnWidth + 6f, y, columnWidth, 34f), "Smoothing...", _buttonStyle))
        {
            _showSmoothing = true;
            CancelOtherTextEditing();
        }
        // The Pathing button uses the highlighted style while a camera path is running, so a path
        // in progress is visible from the main page.
        if (GUI.Button(new Rect(leftX + (columnWidth + 6f) * 2f, y, columnWidth, 34f), "Pathing (beta)...", _playback.CameraPathRunning ? _toggleOnStyle : _buttonStyle))
        {
            _showCameraPathing = true;
            CancelOtherTextEditing();
        }

        y += 40f;
        GUI.Label(new Rect(leftX, y, panel.width - 84f, 24f), "PLAYER EDITING", _labelStyle);
        y += 28f;
        if (GUI.Button(new Rect(leftX, y, columnWidth, 34f), "Player names...", _buttonStyle))
        {
            // Opening the names page clears only the speed and seconds flags. Their leftover
            // buffers are refilled whenever an edit next starts.
            _showPlayerNames = true;
            _editingInactiveSeconds = false;
            _editingCustomSpeed = false;
        }
        if (GUI.Button(new Rect(leftX + columnWidth + 6f, y, columnWidth, 34f), "Cosmetics...", _buttonStyle))
        {
            // The cached player is nulled so DrawCosmeticsMenu fetches fresh options on its first
            // pass. The page goes back to the first page.
            _showCosmetics = true;
            _cosmeticPage = 0;
            _cachedCosmeticPlayer = null;
            CancelOtherTextEditing();
        }
        if (GUI.Button(new Rect(leftX + (columnWidth + 6f) * 2f, y, columnWidth, 34f), "Rapid change...", _buttonStyle))
        {
            // Always restarts at the first editable player and prepares that player's cosmetic
            // cache straight away. With no players nothing is prepared, and the sub-page shows its
            // empty message.
            _showRapidCosmetics = true;
            _rapidCosmeticPlayerIndex = 0;
            IList<ReplayEntityDescriptor> editablePlayers = _playback.GetEditablePlayers();
            if (editablePlayers.Count > 0)
                _playback.PrepareRapidCosmeticCache(editablePlayers[0]);
            CancelOtherTextEditing();
        }

        // The centre footer hint switches to typing instructions whenever any text field is in
        // edit mode.
        GUI.Label(new Rect(panel.x + 150f, panel.yMax - 55f, panel.width - 300f, 30f),
            IsTextEditing ? "Type a value, then press Enter." : "Presentation only; replay data is unchanged.",
            _centerStyle);

        Rect recenterRect = new Rect(panel.x + 22f, panel.yMax - 55f, 112f, 30f);
        if (GUI.Button(recenterRect, "Recentre", _buttonStyle))
            RecenterOtherPanel(panelWidth, panelHeight);
        Rect closeRect = new Rect(panel.xMax - 134f, panel.yMax - 55f, 112f, 30f);
        if (GUI.Button(closeRect, "Close (M)", _buttonStyle))
            CloseOtherMenu();
    }

    private GUIStyle ToggleStyle(bool enabled)
    {
        return enabled ? _toggleOnStyle : _buttonStyle;
    }

    /// <summary>
    /// Centres the panel at the given size and marks it as positioned. The Recentre button calls it
    /// again to undo a drag.
    /// </summary>
    private void RecenterOtherPanel(float width, float height)
    {
        _otherPanelRect = new Rect(
            (Screen.width - width) * 0.5f,
            (Screen.height - height) * 0.5f,
            width,
            height);
        _otherPanelPositioned = true;
    }

    /// <summary>
    /// Lets the top 50 px strip of the More panel act as a drag handle with the left mouse button.
    /// Press and drag events are consumed so controls under the cursor do not also react, while the
    /// release only ends the drag.
    /// </summary>
    private void HandleOtherPanelDrag(Rect panel)
    {
        Event currentEvent = Event.current;
        Rect dragHandle = new Rect(panel.x, panel.y, panel.width, 50f);
        if (currentEvent.type == EventType.MouseDown
            && currentEvent.button == 0
            && dragHandle.Contains(currentEvent.mousePosition))
        {
            _draggingOtherPanel = true;
            // If the panel corner is at (400, 100) and the press is at (450, 120), the offset is
            // (50, 20). Each later drag then puts the corner 50 px left of and 20 px above the
            // cursor, so the grabbed point stays under it.
            _otherPanelDragOffset = currentEvent.mousePosition - new Vector2(panel.x, panel.y);
            currentEvent.Use();
        }
        else if (currentEvent.type == EventType.MouseDrag
            && currentEvent.button == 0
            && _draggingOtherPanel)
        {
            Vector2 target = currentEvent.mousePosition - _otherPanelDragOffset;
            // Keeps the whole panel on screen. Max(0, …) keeps the clamp range valid when the
            // panel is larger than the screen, pinning it to the left or top edge.
            _otherPanelRect.x = Mathf.Clamp(
                target.x,
                0f,
                Mathf.Max(0f, Screen.width - panel.width));
            _otherPanelRect.y = Mathf.Clamp(
                target.y,
                0f,
                Mathf.Max(0f, Screen.height - panel.height));
            currentEvent.Use();
        }
        else if (currentEvent.type == EventType.MouseUp && currentEvent.button == 0)
        {
            _draggingOtherPanel = false;
        }
    }

    /// <summary>
    /// Draws the smoothing sub-page: a 0–1 slider for camera look smoothing and four buttons that
    /// select the frame-interpolation level.
    /// </summary>
    private void DrawSmoothingMenu(Rect panel)
    {
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f),
            "CAMERA AND FRAME SMOOTHING", _titleStyle);
        GUI.Label(new Rect(panel.x + 22f, panel.y + 50f, panel.width - 44f, 25f),
            "Presentation only; recorded frames are never changed.", _centerStyle);

        float y = panel.y + 100f;
        GUI.Label(new Rect(panel.x + 55f, y, panel.width - 110f, 30f),
            "Camera look smoothing", _labelStyle);

        Rect track = new Rect(panel.x + 55f, y + 48f, 360f, 10f);
        GUI.Box(track, string.Empty, _trackStyle);
        float value = _playback.CameraLookSmoothing;
        // The fill has a 2 px minimum width so an empty track still shows its start. The 14 px
        // knob is centred on value × 360 px.
        GUI.Box(new Rect(track.x, track.y, Mathf.Max(2f, track.width * value), track.height), string.Empty, _fillStyle);
        GUI.Box(new Rect(track.x + value * track.width - 7f, track.y - 4f, 14f, 18f), string.Empty, _controlKeyStyle);
        Event e = Event.current;
        Rect hitTrack = new Rect(track.x - 5f, track.y - 10f, track.width + 10f, 30f);
        if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            && e.button == 0 && hitTrack.Contains(e.mousePosition))
        {
            // The cursor's position along the track becomes the value directly, so a press 90 px
            // into the 360 px track sets 0.25. The hit area reaches 5 px past each end, where
            // Clamp01 turns presses into exactly 0 or 1.
            _playback.SetCameraLookSmoothing(Mathf.Clamp01((e.mousePosition.x - track.x) / track.width));
            e.Use();
        }
        // Values up to 0.001 read as "Off"; anything above shows as a rounded percentage, so 0.25
        // reads "25%".
        string valueText = value <= 0.001f ? "Off" : Mathf.RoundToInt(value * 100f).ToString() + "%";
        GUI.Label(new Rect(panel.x + 430f, y + 36f, 76f, 34f), valueText, _centerStyle);

        GUI.Label(new Rect(panel.x + 55f, y + 78f, panel.width - 110f, 50f),
            "Smooths free-camera and focused-camera looking. Recorded POV remains exact.", _centerStyle);

        float ctrlY = y + 145f;
        GUI.Label(new Rect(panel.x + 55f, ctrlY, panel.width - 110f, 30f),
            "Replay frame interpolation", _labelStyle);

        ReplayInterpolationSmoothing interpolation = _playback.InterpolationSmoothing;
        string[] levels = { "Off", "Low", "Medium", "High" };
        float buttonWidth = 105f;
        float startX = panel.x + 55f;
        for (int i = 0; i < levels.Length; i++)
        {
            // The loop index is cast directly to ReplayInterpolationSmoothing, so the labels must
            // stay in the enum's numeric order starting at 0. The selected level is marked with "
            // ON" rather than a different style.
            string label = interpolation == (ReplayInterpolationSmoothing)i
                ? levels[i] + "  ON"
                : levels[i];
            if (GUI.Button(new Rect(startX + i * 113f, panel.y + 288f, buttonWidth, 38f), label, _buttonStyle))
                _playback.SetInterpolationSmoothing((ReplayInterpolationSmoothing)i);
        }
        GUI.Label(new Rect(panel.x + 55f, panel.y + 344f, panel.width - 110f, 60f),
            "Off is the original v1.8.4 interpolation. Higher levels blend movement between adjacent recorded frames while keeping every sampled position exact.",
            _centerStyle);

        Rect back = new Rect(panel.x + 22f, panel.yMax - 54f, 126f, 32f);
        if (GUI.Button(back, "Back", _buttonStyle))
            _showSmoothing = false;
        Rect close = new Rect(panel.xMax - 134f, panel.yMax - 54f, 112f, 32f);
        if (GUI.Button(close, "Close (M)", _buttonStyle))
            CloseOtherMenu();
    }

    /// <summary>
    /// Slider mapping 40–140 degrees onto a 238 px track, with the chosen angle rounded to whole
    /// degrees before it is set. A press halfway along gives Lerp(40, 140, 0.5) = 90°. A stored FOV
    /// outside that range draws the knob at the nearest end, because InverseLerp clamps.
    /// </summary>
    private void DrawReplayFovRow(Rect panel, float y)
    {
        GUI.Label(new Rect(panel.x + 55f, y, 132f, 32f), "Replay FOV", _labelStyle);
        Rect track = new Rect(panel.x + 190f, y + 11f, 238f, 10f);
        GUI.Box(track, string.Empty, _trackStyle);
        float fraction = Mathf.InverseLerp(40f, 140f, _playback.ReplayFov);
        GUI.Box(new Rect(track.x, track.y, Mathf.Max(2f, track.width * fraction), track.height),
            string.Empty, _fillStyle);
        GUI.Box(new Rect(track.x + fraction * track.width - 7f, track.y - 4f, 14f, 18f),
            string.Empty, _controlKeyStyle);
        Event e = Event.current;
        Rect hit = new Rect(track.x - 5f, track.y - 10f, track.width + 10f, 30f);
        if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            && e.button == 0 && hit.Contains(e.mousePosition))
        {
            float target = Mathf.Lerp(40f, 140f, Mathf.Clamp01((e.mousePosition.x - track.x) / track.width));
            _playback.SetReplayFov(Mathf.Round(target));
            e.Use();
        }
        GUI.Label(new Rect(panel.x + 438f, y, 68f, 32f),
            Mathf.RoundToInt(_playback.ReplayFov).ToString() + "°", _centerStyle);
    }

    /// <summary>
    /// The stored smoothing runs from 0 to 2 while the slider works in 0–1, so it is halved on the
    /// way in and doubled on the way out. A stored 1.5 draws at 0.75 and is labelled 150%, since
    /// the label shows the stored value as a percentage.
    /// </summary>
    private void DrawSoftCameraSmoothingRow(Rect panel, float y)
    {
        GUI.Label(new Rect(panel.x + 55f, y, 132f, 32f), "Soft lock smoothing", _labelStyle);
        Rect track = new Rect(panel.x + 190f, y + 11f, 238f, 10f);
        float fraction = Mathf.Clamp01(_playback.SoftBallLockSmoothing * 0.5f);
        DrawCompactSlider(track, fraction, value =>
        {
            _playback.SetSoftBallLockSmoothing(value * 2f);
        });
        GUI.Label(new Rect(panel.x + 438f, y, 68f, 32f),
            Mathf.RoundToInt(_playback.SoftBallLockSmoothing * 100f).ToString() + "%",
            _centerStyle);
    }

    /// <summary>
    /// Two-segment slider: the left half covers 0.05–1 and the right half 1–4, so speed 1 sits
    /// exactly in the middle. A stored 2.5 draws at 0.5 + InverseLerp(1, 4, 2.5) × 0.5 = 0.75. A
    /// press at 0.25 sets Lerp(0.05, 1, 0.5) = 0.525. The two formulas must stay inverses of each
    /// other or the knob would jump after a click.
    /// </summary>
    private void DrawCameraMovementSpeedRow(Rect panel, float y)
    {
        GUI.Label(new Rect(panel.x + 55f, y, 132f, 32f), "Camera move speed", _labelStyle);
        Rect track = new Rect(panel.x + 190f, y + 11f, 238f, 10f);
        float speed = _playback.CameraMovementSpeed;
        float fraction = speed <= 1f
            ? Mathf.InverseLerp(0.05f, 1f, speed) * 0.5f
            : 0.5f + Mathf.InverseLerp(1f, 4f, speed) * 0.5f;
        DrawCompactSlider(track, fraction, value =>
        {
            float newSpeed = value <= 0.5f
                ? Mathf.Lerp(0.05f, 1f, value * 2f)
                : Mathf.Lerp(1f, 4f, (value - 0.5f) * 2f);
            _playback.SetCameraMovementSpeed(newSpeed);
        });
        GUI.Label(new Rect(panel.x + 438f, y, 68f, 32f),
            Mathf.RoundToInt(_playback.CameraMovementSpeed * 100f).ToString() + "%",
            _centerStyle);
    }

    /// <summary>
    /// Shared track, fill and knob drawing for the compact rows. The incoming fraction is clamped
    /// before drawing. On a left press or drag inside the widened hit area, the setter gets the
    /// cursor's clamped 0–1 position and the event is consumed.
    /// </summary>
    private void DrawCompactSlider(Rect track, float fraction, Action<float> setter)
    {
        fraction = Mathf.Clamp01(fraction);
        GUI.Box(track, string.Empty, _trackStyle);
        GUI.Box(new Rect(track.x, track.y, Mathf.Max(2f, track.width * fraction), track.height),
            string.Empty, _fillStyle);
        GUI.Box(new Rect(track.x + fraction * track.width - 7f, track.y - 4f, 14f, 18f),
            string.Empty, _controlKeyStyle);
        Event e = Event.current;
        Rect hit = new Rect(track.x - 5f, track.y - 10f, track.width + 10f, 30f);
        if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            && e.button == 0 && hit.Contains(e.mousePosition))
        {
            setter(Mathf.Clamp01((e.mousePosition.x - track.x) / track.width));
            e.Use();
        }
    }

    /// <summary>
    /// Draws the camera-pathing sub-page with two editable points, A and B, plus Go and Stop
    /// buttons. Going back clears any path-field edit before returning to the main page.
    /// </summary>
    private void DrawCameraPathingMenu(Rect panel)
    {
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f),
            "CAMERA PATHING MODE (BETA)", _titleStyle);
        GUI.Label(new Rect(panel.x + 30f, panel.y + 50f, panel.width - 60f, 44f),
            "Capture each point from the current free-camera position/time, or edit any value and press Enter.",
            _centerStyle);

        DrawCameraPathPoint(panel, true, panel.y + 112f);
        DrawCameraPathPoint(panel, false, panel.y + 278f);

        // Go only works when B's time is more than a millisecond after A's. With A at 10 s and B
        // at 10.0005 s, the button stays in the plain style and clicks are ignored.
        bool validRange = _playback.CameraPathEndTime > _playback.CameraPathStartTime + 0.001f;
        Rect goRect = new Rect(panel.x + 104f, panel.y + 456f, 164f, 40f);
        if (GUI.Button(goRect, _playback.CameraPathRunning ? "Running" : "Go",
            validRange ? _toggleOnStyle : _buttonStyle) && validRange)
        {
            // The menu closes only when the playback reports that the path actually started. A
            // refused start leaves the page open so the values can be changed.
            if (_playback.StartCameraPath())
                CloseOtherMenu();
        }
        Rect stopRect = new Rect(panel.x + 292f, panel.y + 456f, 164f, 40f);
        if (GUI.Button(stopRect, "Stop", _buttonStyle))
            _playback.StopCameraPath();

        GUI.Label(new Rect(panel.x + 42f, panel.y + 515f, panel.width - 84f, 64f),
            "Go seeks to time A, plays the replay, and moves linearly to B. Mouse-look remains fully controllable; the path owns position only.",
            _centerStyle);

        Rect back = new Rect(panel.x + 22f, panel.yMax - 54f, 126f, 32f);
        if (GUI.Button(back, "Back", _buttonStyle))
        {
            _editingCameraPathField = -1;
            _cameraPathValueBuffer = string.Empty;
            _showCameraPathing = false;
        }
        Rect close = new Rect(panel.xMax - 134f, panel.yMax - 54f, 112f, 32f);
        if (GUI.Button(close, "Close (M)", _buttonStyle))
            CloseOtherMenu();
    }

    /// <summary>
    /// Draws one path point's capture button and its four value boxes. Each field number is a base
    /// (0 for A, 4 for B) plus the column, so B's Z box is field 7. That same number picks the
    /// value shown, marks the box being edited, and tells CommitCameraPathValue which value to set.
    /// </summary>
    private void DrawCameraPathPoint(Rect panel, bool start, float y)
    {
        int baseField = start ? 0 : 4;
        string label = start ? "POINT A / START" : "POINT B / END";
        GUI.Label(new Rect(panel.x + 42f, y, 220f, 30f), label, _labelStyle);
        Rect captureRect = new Rect(panel.xMax - 220f, y - 2f, 178f, 34f);
        if (GUI.Button(captureRect, start ? "Capture current A" : "Capture current B", _buttonStyle))
            _playback.CaptureCameraPathPoint(start);

        string[] names = { "Time", "X", "Y", "Z" };
        float fieldWidth = 112f;
        for (int i = 0; i < 4; i++)
        {
            // Boxes are 112 px wide with 10 px gaps, placed 42, 164, 286 and 408 px from the
            // panel's left edge.
            float x = panel.x + 42f + i * (fieldWidth + 10f);
            GUI.Label(new Rect(x, y + 42f, fieldWidth, 24f), names[i], _centerStyle);
            int field = baseField + i;
            string content = _editingCameraPathField == field
                ? _cameraPathValueBuffer + "|"
                : _playback.GetCameraPathValue(field).ToString("0.###", CultureInfo.InvariantCulture);
            Rect rect = new Rect(x, y + 68f, fieldWidth, 34f);
            if (GUI.Button(rect, content, _controlKeyStyle))
            {
                _editingCameraPathField = field;
                _cameraPathValueBuffer = _playback.GetCameraPathValue(field)
                    .ToString("0.###", CultureInfo.InvariantCulture);
                _editingCustomSpeed = false;
                _editingInactiveSeconds = false;
            }
        }
    }

    /// <summary>
    /// Draws one axis row and returns the value, which may have changed; the caller writes all
    /// three back together. The slider spans −10 to 10 over 270 px, so a press 67.5 px along gives
    /// Lerp(−10, 10, 0.25) = −5. Rows start 82 px below the panel top and are 52 px apart.
    /// </summary>
    private float DrawOffsetRow(Rect panel, int axis, string label, float value)
    {
        float rowY = panel.y + 82f + axis * 52f;
        GUI.Label(new Rect(panel.x + 24f, rowY, 140f, 30f), label, _labelStyle);

        Rect track = new Rect(panel.x + 168f, rowY + 10f, 270f, 10f);
        GUI.Box(track, string.Empty, _trackStyle);
        float fraction = Mathf.InverseLerp(-10f, 10f, value);
        GUI.Box(new Rect(track.x, track.y, Mathf.Max(2f, track.width * fraction), track.height), string.Empty, _fillStyle);
        GUI.Box(new Rect(track.x + fraction * track.width - 7f, track.y - 4f, 14f, 18f), string.Empty, _controlKeyStyle);

        Event e = Event.current;
        Rect hitTrack = new Rect(track.x - 5f, track.y - 10f, track.width + 10f, 30f);
        if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            && e.button == 0 && hitTrack.Contains(e.mousePosition))
        {
            value = Mathf.Lerp(-10f, 10f, Mathf.Clamp01((e.mousePosition.x - track.x) / track.width));
            e.Use();
        }

        Rect number = new Rect(panel.xMax - 126f, rowY, 102f, 30f);
        // The shown value uses two decimals, so 1.234 appears as "1.23"; while the axis is being
        // edited, the buffer with a caret appears instead.
        string text = _editingOffsetAxis == axis ? _offsetNumberBuffer + "|" : value.ToString("0.00");
        if (GUI.Button(number, text, _controlKeyStyle))
        {
            _editingOffsetAxis = axis;
            // The buffer is pre-filled in invariant form so CommitOffsetNumber can parse it back
            // under any system culture.
            _offsetNumberBuffer = value.ToString("0.00", CultureInfo.InvariantCulture);
        }
        return value;
    }

    /// <summary>
    /// Parses the buffer and writes it into the chosen component, clamped to the slider's ±10
    /// range, so typing 12 stores 10. Text that fails to parse, such as "--1" or an empty buffer,
    /// leaves the offset unchanged. Edit mode ends either way.
    /// </summary>
    private void CommitOffsetNumber()
    {
        if (_editingOffsetAxis < 0)
            return;
        if (float.TryParse(_offsetNumberBuffer, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float value))
        {
            value = Mathf.Clamp(value, -10f, 10f);
            Vector3 offset = _playback.FocusCameraOffset;
            if (_editingOffsetAxis == 0) offset.x = value;
            else if (_editingOffsetAxis == 1) offset.y = value;
            else offset.z = value;
            _playback.SetFocusCameraOffset(offset);
        }
        _editingOffsetAxis = -1;
        _offsetNumberBuffer = string.Empty;
    }

    /// <summary>
    /// A value that fails to parse is dropped silently. Nothing here checks the range; the parsed
    /// number goes straight to the playback. The edit ends in both cases.
    /// </summary>
    private void CommitInactiveSeconds()
    {
        if (!_editingInactiveSeconds)
            return;
        if (float.TryParse(_inactiveSecondsBuffer, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float value))
        {
            _playback.SetInactiveGoldBallSeconds(value);
        }
        _editingInactiveSeconds = false;
        _inactiveSecondsBuffer = string.Empty;
    }

    /// <summary>
    /// Same commit pattern as the seconds field: parse invariantly, pass the number to the
    /// playback, and end the edit even when parsing fails.
    /// </summary>
    private void CommitCustomSpeed()
    {
        if (!_editingCustomSpeed)
            return;
        if (float.TryParse(_customSpeedBuffer, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float value))
        {
            _playback.SetCustomSpeed(value);
        }
        _editingCustomSpeed = false;
        _customSpeedBuffer = string.Empty;
    }

    /// <summary>
    /// Hands the parsed number to the playback under the field number being edited (0–7), then
    /// leaves edit mode whatever the parse result.
    /// </summary>
    private void CommitCameraPathValue()
    {
        if (_editingCameraPathField < 0)
            return;
        if (float.TryParse(_cameraPathValueBuffer, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float value))
        {
            _playback.SetCameraPathValue(_editingCameraPathField, value);
        }
        _editingCameraPathField = -1;
        _cameraPathValueBuffer = string.Empty;
    }

    /// <summary>
    /// Blank or whitespace-only input is ignored, keeping the previous display name. The edit ends
    /// either way.
    /// </summary>
    private void CommitPlayerName()
    {
        if (_editingPlayer == null)
            return;
        if (!string.IsNullOrWhiteSpace(_playerNameBuffer))
            _playback.SetPlayerDisplayName(_editingPlayer, _playerNameBuffer);
        _editingPlayer = null;
        _playerNameBuffer = string.Empty;
    }

    /// <summary>
    /// Lists editable players ten per page, each with a box that switches to name editing when
    /// clicked. Page buttons appear only when there is more than one page.
    /// </summary>
    private void DrawPlayerNamesMenu(Rect panel)
    {
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f),
            "PLAYER DISPLAY NAMES", _titleStyle);
        GUI.Label(new Rect(panel.x + 22f, panel.y + 50f, panel.width - 44f, 25f),
            "Select a box, type a name, then press Enter", _centerStyle);

        IList<ReplayEntityDescriptor> players = _playback.GetEditablePlayers();
        const int pageSize = 10;
        // (count + 9) / 10 rounds up, with at least one page: 23 players give 3 pages, the last
        // showing players 21–23. An empty list still gives one page, so the clamp below never has
        // −1 as its upper bound.
        int pageCount = Mathf.Max(1, (players.Count + pageSize - 1) / pageSize);
        // Re-clamped on every pass so a page index left over from a longer list still lands on a
        // valid page.
        _playerNamePage = Mathf.Clamp(_playerNamePage, 0, pageCount - 1);
        int first = _playerNamePage * pageSize;
        int last = Mathf.Min(players.Count, first + pageSize);
        if (players.Count == 0)
        {
            GUI.Label(new Rect(panel.x + 36f, panel.y + 110f, panel.width - 72f, 44f),
                "No recorded players were found in this replay.", _centerStyle);
        }
        for (int i = first; i < last; i++)
        {
            ReplayEntityDescriptor player = players[i];
            float y = panel.y + 86f + (i - first) * 48f;
            // Falls back to the descriptor's Name when no player name was recorded, and the same
            // fallback text pre-fills the edit buffer.
            string label = string.IsNullOrEmpty(player.PlayerName) ? player.Name : player.PlayerName;
            GUI.Label(new Rect(panel.x + 32f, y + 7f, 178f, 32f),
                "Player " + (i + 1).ToString(), _labelStyle);
            // Matched by reference, so only the exact descriptor object stored in _editingPlayer
            // shows the caret.
            string content = _editingPlayer == player
                ? _playerNameBuffer + "|"
                : label;
            Rect rect = new Rect(panel.x + 214f, y + 4f, panel.width - 246f, 36f);
            if (GUI.Button(rect, content, _controlKeyStyle))
            {
                _editingPlayer = player;
                // Editing starts from the name currently shown rather than an empty box, and
                // clears the speed and seconds flags so typed text goes only to this name.
                _playerNameBuffer = label;
                _editingCustomSpeed = false;
                _editingInactiveSeconds = false;
            }
        }

        if (pageCount > 1)
        {
            if (GUI.Button(new Rect(panel.x + 310f, panel.y + 48f, 42f, 28f), "<", _buttonStyle))
                _playerNamePage = Mathf.Max(0, _playerNamePage - 1);
            GUI.Label(new Rect(panel.x + 356f, panel.y + 48f, 92f, 28f),
                (_playerNamePage + 1).ToString() + " / " + pageCount.ToString(), _centerStyle);
            if (GUI.Button(new Rect(panel.x + 452f, panel.y + 48f, 42f, 28f), ">", _buttonStyle))
                _playerNamePage = Mathf.Min(pageCount - 1, _playerNamePage + 1);
        }

        Rect back = new Rect(panel.x + 22f, panel.yMax - 54f, 126f, 32f);
        if (GUI.Button(back, "Back", _buttonStyle))
        {
            CancelOtherTextEditing();
            _showPlayerNames = false;
        }
        GUI.Label(new Rect(panel.x + 158f, panel.yMax - 54f, panel.width - 314f, 32f),
            _editingPlayer != null ? "Editing—Enter saves; Esc cancels" : "Names affect this viewing session only",
            _centerStyle);
        Rect close = new Rect(panel.xMax - 134f, panel.yMax - 54f, 112f, 32f);
        if (GUI.Button(close, "Close (M)", _buttonStyle))
            CloseOtherMenu();
    }

    /// <summary>
    /// Lets the user pick a player and a cosmetic type, then apply one of the options the playback
    /// offers. Options are fetched into _cosmeticOptions only when the player or type differs from
    /// the cached pair. They are fetched again after each change so the Equipped flags follow the
    /// new choice.
    /// </summary>
    private void DrawCosmeticsMenu(Rect panel)
    {
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f),
            "PLAYER COSMETICS", _titleStyle);

        IList<ReplayEntityDescriptor> players = _playback.GetEditablePlayers();
        if (players.Count == 0)
        {
            GUI.Label(new Rect(panel.x + 36f, panel.y + 104f, panel.width - 72f, 50f),
                "No recorded players were found in this replay.", _centerStyle);
            DrawCosmeticMenuFooter(panel);
            return;
        }
        // Clamped on every pass so a stale index from a longer player list still selects a valid
        // player.
        _cosmeticPlayerIndex = Mathf.Clamp(_cosmeticPlayerIndex, 0, players.Count - 1);
        ReplayEntityDescriptor player = players[_cosmeticPlayerIndex];
        string playerName = string.IsNullOrEmpty(player.PlayerName)
            ? player.Name
            : player.PlayerName;

        if (GUI.Button(new Rect(panel.x + 32f, panel.y + 54f, 42f, 32f), "<", _buttonStyle))
        {
            // Wraps around: adding Count − 1 before the modulo keeps the index non-negative, so
            // with 4 players index 0 steps back to 3.
            _cosmeticPlayerIndex = (_cosmeticPlayerIndex + players.Count - 1) % players.Count;
            InvalidateCosmeticOptions();
        }
        GUI.Label(new Rect(panel.x + 82f, panel.y + 54f, panel.width - 164f, 32f),
            playerName + "  (" + (_cosmeticPlayerIndex + 1).ToString() + "/" + players.Count.ToString() + ")",
            _centerStyle);
        if (GUI.Button(new Rect(panel.xMax - 74f, panel.y + 54f, 42f, 32f), ">", _buttonStyle))
        {
            _cosmeticPlayerIndex = (_cosmeticPlayerIndex + 1) % players.Count;
            InvalidateCosmeticOptions();
        }

        CosmeticType[] types =
        {
            CosmeticType.Skin,
            CosmeticType.Hat,
            CosmeticType.WingTrail,
            CosmeticType.GoalEffect
        };
        string[] typeNames = { "Skin", "Hats / capes", "Wing trail", "Goal effect" };
        _cosmeticTypeIndex = Mathf.Clamp(_cosmeticTypeIndex, 0, types.Length - 1);
        for (int i = 0; i < types.Length; i++)
        {
            string label = (_cosmeticTypeIndex == i ? "* " : string.Empty) + typeNames[i];
            if (GUI.Button(new Rect(panel.x + 34f + i * 123f, panel.y + 98f, 116f, 34f), label, _buttonStyle))
            {
                _cosmeticTypeIndex = i;
                InvalidateCosmeticOptions();
            }
        }

        CosmeticType selectedType = types[_cosmeticTypeIndex];
        // The cache is keyed on descriptor identity and type. After InvalidateCosmeticOptions
        // nulls the cached player, this check always reloads on the next pass.
        if (!ReferenceEquals(_cachedCosmeticPlayer, player) || _cachedCosmeticType != selectedType)
            ReloadCosmeticOptions(player, selectedType);
        // Skins have no remove button. For hats, wing trails and goal effects, an empty id clears
        // the slot. The type test comes first in each condition, so only the matching button is
        // drawn.
        if (selectedType == CosmeticType.Hat
            && GUI.Button(new Rect(panel.x + 34f, panel.y + 144f, panel.width - 68f, 32f),
                "Remove all hats and capes", _buttonStyle))
        {
            _playback.SetPlayerCosmetic(player, CosmeticType.Hat, string.Empty);
            ReloadCosmeticOptions(player, selectedType);
        }
        else if ((selectedType == CosmeticType.WingTrail || selectedType == CosmeticType.GoalEffect)
            && GUI.Button(new Rect(panel.x + 34f, panel.y + 144f, panel.width - 68f, 32f),
                "Remove " + typeNames[_cosmeticTypeIndex].ToLowerInvariant(), _buttonStyle))
        {
            _playback.SetPlayerCosmetic(player, selectedType, string.Empty);
            ReloadCosmeticOptions(player, selectedType);
        }

        const int pageSize = 10;
        int pageCount = Mathf.Max(1, (_cosmeticOptions.Count + pageSize - 1) / pageSize);
        _cosmeticPage = Mathf.Clamp(_cosmeticPage, 0, pageCount - 1);
        int first = _cosmeticPage * pageSize;
        int last = Mathf.Min(_cosmeticOptions.Count, first + pageSize);
        if (_cosmeticOptions.Count == 0)
        {
            GUI.Label(new Rect(panel.x + 36f, panel.y + 210f, panel.width - 72f, 48f),
                "No compatible cosmetics were found for this beetle.", _centerStyle);
        }
        for (int i = first; i < last; i++)
        {
            ReplayCosmeticOption option = _cosmeticOptions[i];
            float y = panel.y + 190f + (i - first) * 43f;
            string label = option.Equipped ? "Equipped   " + option.Name : option.Name;
            Color previous = GUI.color;
            // Equipped entries are tinted gold through GUI.color, which is restored after each
            // button so the tint does not spread to later controls.
            if (option.Equipped) GUI.color = new Color(1f, 0.88f, 0.25f, 1f);
            if (GUI.Button(new Rect(panel.x + 34f, y, panel.width - 68f, 34f), label, _buttonStyle))
            {
                _playback.SetPlayerCosmetic(player, selectedType, option.Id);
                // Reloading after applying also resets the page to the first page, because
                // ReloadCosmeticOptions does so.
                ReloadCosmeticOptions(player, selectedType);
            }
            GUI.color = previous;
        }
        if (pageCount > 1)
        {
            if (GUI.Button(new Rect(panel.x + 165f, panel.yMax - 96f, 42f, 30f), "<", _buttonStyle))
                _cosmeticPage = Mathf.Max(0, _cosmeticPage - 1);
            GUI.Label(new Rect(panel.x + 215f, panel.yMax - 96f, 130f, 30f),
                (_cosmeticPage + 1).ToString() + " / " + pageCount.ToString(), _centerStyle);
            if (GUI.Button(new Rect(panel.x + 353f, panel.yMax - 96f, 42f, 30f), ">", _buttonStyle))
                _cosmeticPage = Mathf.Min(pageCount - 1, _cosmeticPage + 1);
        }

        DrawCosmeticMenuFooter(panel);
    }

    /// <summary>
    /// Configures and starts the playback's rapid cosmetic cycling for one selected player.
    /// Changing the player re-prepares the playback's cosmetic cache for that player. The cached
    /// skin and hat counts shown here decide whether Start can be pressed.
    /// </summary>
    private void DrawRapidCosmeticsMenu(Rect panel)
    {
        GUI.Label(new Rect(panel.x + 22f, panel.y + 15f, panel.width - 44f, 34f),
            "RAPID COSMETIC CHANGE", _titleStyle);
        GUI.Label(new Rect(panel.x + 30f, panel.y + 49f, panel.width - 60f, 42f),
            "Cosmetic assets are cached once; swaps reuse those loaded assets.", _centerStyle);

        IList<ReplayEntityDescriptor> players = _playback.GetEditablePlayers();
        if (players.Count == 0)
        {
            GUI.Label(new Rect(panel.x + 40f, panel.y + 120f, panel.width - 80f, 50f),
                "No recorded players were found in this replay.", _centerStyle);
            DrawRapidCosmeticFooter(panel);
            return;
        }

        _rapidCosmeticPlayerIndex = Mathf.Clamp(_rapidCosmeticPlayerIndex, 0, players.Count - 1);
        ReplayEntityDescriptor player = players[_rapidCosmeticPlayerIndex];
        // Re-prepares the cache whenever the selected descriptor is not the playback's current
        // rapid-change player, for example after the index was clamped to a shorter list.
        if (!ReferenceEquals(_playback.RapidCosmeticPlayer, player))
            _playback.PrepareRapidCosmeticCache(player);
        string playerName = string.IsNullOrEmpty(player.PlayerName)
            ? player.Name
            : player.PlayerName;

        if (GUI.Button(new Rect(panel.x + 34f, panel.y + 96f, 44f, 34f), "<", _buttonStyle))
        {
            _rapidCosmeticPlayerIndex = (_rapidCosmeticPlayerIndex + players.Count - 1) % players.Count;
            _playback.PrepareRapidCosmeticCache(players[_rapidCosmeticPlayerIndex]);
        }
        GUI.Label(new Rect(panel.x + 86f, panel.y + 96f, panel.width - 172f, 34f),
            playerName + "  (" + (_rapidCosmeticPlayerIndex + 1).ToString() + "/" + players.Count.ToString() + ")",
            _centerStyle);
        if (GUI.Button(new Rect(panel.xMax - 78f, panel.y + 96f, 44f, 34f), ">", _buttonStyle))
        {
            _rapidCosmeticPlayerIndex = (_rapidCosmeticPlayerIndex + 1) % players.Count;
            _playback.PrepareRapidCosmeticCache(players[_rapidCosmeticPlayerIndex]);
        }

        float left = panel.x + 42f;
        float gap = 10f;
        float halfWidth = (panel.width - 84f - gap) * 0.5f;
        float rightX = left + halfWidth + gap;
        float y = panel.y + 150f;

        if (GUI.Button(new Rect(left, y, halfWidth, 38f),
            _playback.RapidCosmeticsIncludeSkins ? "Skins: ON" : "Skins: OFF",
            ToggleStyle(_playback.RapidCosmeticsIncludeSkins)))
        {
            _playback.ToggleRapidCosmeticSkins();
        }
        if (GUI.Button(new Rect(rightX, y, halfWidth, 38f),
            _playback.RapidCosmeticsIncludeHats ? "Hats / capes: ON" : "Hats / capes: OFF",
            ToggleStyle(_playback.RapidCosmeticsIncludeHats)))
        {
            _playback.ToggleRapidCosmeticHats();
        }

        y += 48f;
        if (GUI.Button(new Rect(left, y, halfWidth, 38f),
            _playback.RapidCosmeticsRandom ? "Order: RANDOM" : "Order: SEQUENTIAL",
            ToggleStyle(_playback.RapidCosmeticsRandom)))
        {
            _playback.ToggleRapidCosmeticRandom();
        }
        if (GUI.Button(new Rect(rightX, y, halfWidth, 38f),
            _playback.RapidCosmeticsIncludeNoHat ? "Include no hat: ON" : "Include no hat: OFF",
            ToggleStyle(_playback.RapidCosmeticsIncludeNoHat)))
        {
            _playback.ToggleRapidCosmeticIncludeNoHat();
        }

        y += 55f;
        GUI.Label(new Rect(left, y, panel.width - 84f, 30f), "Delay between swaps", _labelStyle);
        y += 39f;
        Rect track = new Rect(left, y + 10f, panel.width - 84f - 92f, 10f);
        GUI.Box(track, string.Empty, _trackStyle);
        float delay = _playback.RapidCosmeticDelay;
        // Delay slider over 0.1–5 s, snapped to 0.05 s steps. A press that maps to 1.23 s becomes
        // Round(24.6) / 20 = 1.25 s.
        float fraction = Mathf.InverseLerp(0.1f, 5f, delay);
        GUI.Box(new Rect(track.x, track.y, Mathf.Max(2f, track.width * fraction), track.height),
            string.Empty, _fillStyle);
        GUI.Box(new Rect(track.x + fraction * track.width - 7f, track.y - 4f, 14f, 18f),
            string.Empty, _controlKeyStyle);
        Event currentEvent = Event.current;
        Rect hit = new Rect(track.x - 5f, track.y - 10f, track.width + 10f, 30f);
        if ((currentEvent.type == EventType.MouseDown || currentEvent.type == EventType.MouseDrag)
            && currentEvent.button == 0 && hit.Contains(currentEvent.mousePosition))
        {
            float target = Mathf.Lerp(0.1f, 5f,
                Mathf.Clamp01((currentEvent.mousePosition.x - track.x) / track.width));
            _playback.SetRapidCosmeticDelay(Mathf.Round(target * 20f) / 20f);
            currentEvent.Use();
        }
        GUI.Label(new Rect(panel.xMax - 126f, y - 2f, 84f, 34f),
            delay.ToString("0.00") + " s", _centerStyle);

        y += 52f;
        if (GUI.Button(new Rect(left, y, panel.width - 84f, 38f),
            _playback.RapidCosmeticsRestoreOnStop ? "Restore original cosmetics on stop: ON" : "Restore original cosmetics on stop: OFF",
            ToggleStyle(_playback.RapidCosmeticsRestoreOnStop)))
        {
            _playback.ToggleRapidCosmeticRestoreOnStop();
        }

        y += 53f;
        GUI.Label(new Rect(left, y, panel.width - 84f, 28f),
            "Cached: " + _playback.RapidCosmeticSkinCount.ToString() + " skins  |  "
            + _playback.RapidCosmeticHatCount.ToString() + " hats / capes", _centerStyle);
        y += 42f;
        // Start makes sense only if some pool is non-empty: skins enabled with at least one cached
        // skin, or hats enabled with cached hats or the no-hat option included. Hats with zero
        // cached entries still count when "no hat" is itself one of the choices.
        bool hasSelection = (_playback.RapidCosmeticsIncludeSkins
                && _playback.RapidCosmeticSkinCount > 0)
            || (_playback.RapidCosmeticsIncludeHats
                && (_playback.RapidCosmeticHatCount > 0
                    || _playback.RapidCosmeticsIncludeNoHat));
        // The button also stays enabled while cycling is running, so it can always be stopped even
        // after the selection becomes empty.
        GUI.enabled = hasSelection || _playback.RapidCosmeticsEnabled;
        if (GUI.Button(new Rect(left + 70f, y, panel.width - 84f - 140f, 46f),
            _playback.RapidCosmeticsEnabled ? "STOP RAPID CHANGES" : "START RAPID CHANGES",
            ToggleStyle(_playback.RapidCosmeticsEnabled)))
        {
            _playback.ToggleRapidCosmeticChange();
        }
        // GUI.enabled is global GUI state, so it is switched back on here; otherwise the footer's
        // Back and Close buttons would be disabled too.
        GUI.enabled = true;

        DrawRapidCosmeticFooter(panel);
    }

    /// <summary>
    /// Footer for the rapid page. Back returns to the main page but leaves the playback's cycling
    /// and cache as they are.
    /// </summary>
    private void DrawRapidCosmeticFooter(Rect panel)
    {
        if (GUI.Button(new Rect(panel.x + 22f, panel.yMax - 54f, 126f, 32f), "Back", _buttonStyle))
            _showRapidCosmetics = false;
        GUI.Label(new Rect(panel.x + 158f, panel.yMax - 54f, panel.width - 314f, 32f),
            "Presentation only", _centerStyle);
        Rect close = new Rect(panel.xMax - 134f, panel.yMax - 54f, 112f, 32f);
        if (GUI.Button(close, "Close (M)", _buttonStyle))
            CloseOtherMenu();
    }

    /// <summary>
    /// Footer for the cosmetics page. Back also clears the option cache, so reopening the page
    /// always fetches fresh options.
    /// </summary>
    private void DrawCosmeticMenuFooter(Rect panel)
    {
        Rect back = new Rect(panel.x + 22f, panel.yMax - 54f, 126f, 32f);
        if (GUI.Button(back, "Back", _buttonStyle))
        {
            _showCosmetics = false;
            InvalidateCosmeticOptions();
        }
        GUI.Label(new Rect(panel.x + 158f, panel.yMax - 54f, panel.width - 314f, 32f),
            "Presentation only; the replay file is unchanged", _centerStyle);
        Rect close = new Rect(panel.xMax - 134f, panel.yMax - 54f, 112f, 32f);
        if (GUI.Button(close, "Close (M)", _buttonStyle))
            CloseOtherMenu();
    }

    /// <summary>
    /// Records the player and type as the cache key, copies the playback's options into the
    /// retained list and goes back to the first page.
    /// </summary>
    private void ReloadCosmeticOptions(ReplayEntityDescriptor player, CosmeticType type)
    {
        _cachedCosmeticPlayer = player;
        _cachedCosmeticType = type;
        _cosmeticOptions.Clear();
        IList<ReplayCosmeticOption> options = _playback.GetCosmeticOptions(player, type);
        for (int i = 0; i < options.Count; i++)
            _cosmeticOptions.Add(options[i]);
        _cosmeticPage = 0;
    }

    /// <summary>
    /// Nulls the cached player so the next DrawCosmeticsMenu pass fails its identity check and
    /// reloads. It empties the list meanwhile.
    /// </summary>
    private void InvalidateCosmeticOptions()
    {
        _cachedCosmeticPlayer = null;
        _cosmeticOptions.Clear();
        _cosmeticPage = 0;
    }

    /// <summary>
    /// Draws the bottom panel: a status line with a pause button and recorded ping, the seek bar
    /// with markers, time labels, and two rows of key-hint pills. The panel is up to 1180 px wide,
    /// leaving 16 px each side on narrower screens. It is 178 px tall and its bottom edge sits 16
    /// px above the screen bottom (Screen.height − 194 + 178).
    /// </summary>
    private void DrawTimelineAndControls()
    {
        const float MaxWidth = 1180f;
        float width = Mathf.Min(MaxWidth, Screen.width - 32f);
        float panelY = Screen.height - 78f - 116f;
        Rect panel = new Rect((Screen.width - width) * 0.5f, panelY, width, 178f);
        DrawPanel(panel);

        if (_playback.MapCompatibility == ReplayMapCompatibility.Different)
        {
            // This is a separate pill above the control box, not an extra control row.
            Color previousColour = GUI.color;
            GUI.color = new Color(1f, 0.42f, 0.24f, 1f);
            GUI.Label(new Rect(panel.x, panel.y - 30f, panel.width, 26f),
                "DIFFERENT GAME/MAP BUILD — geometry and animation assets may not match this replay",
                _centerStyle);
            GUI.color = previousColour;
        }

        ReplayFrame frame = _playback.CurrentFrame;
        string ping = frame != null ? "recorded ping " + frame.PingMs.ToString() + " ms" : string.Empty;
        // The label shows the recorded camera, the free camera (named as the native spectator
        // camera), or otherwise the name of the current focus target.
        string camera = _playback.CameraMode == ReplayCameraMode.Recorded
            ? "Recorded camera"
            : _playback.CameraMode == ReplayCameraMode.Free
                ? "Native spectator camera"
                : "Spectating: " + _playback.FocusName;
        Rect pausePillRect = new Rect(panel.x + 18f, panel.y + 6f, 38f, 28f);
        if (GUI.Button(pausePillRect, _playback.IsPaused ? "▶" : "❚❚", _controlKeyStyle))
            _playback.TogglePause();
        GUI.Label(new Rect(panel.x + 66f, panel.y + 8f, 330f, 24f), camera, _titleStyle);
        GUI.Label(new Rect(panel.xMax - 260f, panel.y + 9f, 242f, 24f), ping, _labelStyle);

        Rect progress = new Rect(panel.x + 18f, panel.y + 39f, panel.width - 36f, 16f);
        GUI.Box(progress, string.Empty, _trackStyle);
        // Guarded against a zero duration, so an empty replay shows an empty bar instead of a NaN
        // or infinite fraction. The fill is inset 2 px and never narrower than 1 px.
        float fraction = _playback.Data.Duration > 0f ? Mathf.Clamp01(_playback.CurrentTime / _playback.Data.Duration) : 0f;
        GUI.Box(new Rect(progress.x + 2f, progress.y + 2f, Mathf.Max(1f, (progress.width - 4f) * fraction), progress.height - 4f), string.Empty, _fillStyle);
        DrawGoalMarkers(progress);

        Event e = Event.current;
        // Seeking needs a visible cursor, so clicks while the cursor is hidden never move the
        // timeline. On a 1000 px bar, a press 250 px in seeks to a quarter of the duration.
        if (Cursor.visible && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            && e.button == 0 && progress.Contains(e.mousePosition))
        {
            _playback.Seek(Mathf.Clamp01((e.mousePosition.x - progress.x) / progress.width) * _playback.Data.Duration);
            e.Use();
        }
        GUI.Label(new Rect(progress.x, progress.y + 20f, 180f, 22f), ReplayBrowserUI.FormatTime(_playback.CurrentTime), _labelStyle);
        GUI.Label(new Rect(progress.xMax - 180f, progress.y + 20f, 180f, 22f), ReplayBrowserUI.FormatTime(_playback.Data.Duration), _labelStyle);

        float controlsY = panel.y + 82f;
        BeetleballReplayMod mod = BeetleballReplayMod.Instance;
        // Panels narrower than 1086 px shrink the pills: a 768 px panel gives (768 − 36) / 1050 ≈
        // 0.70. DrawControl scales each pill's width and the gaps between them by this factor.
        _controlScale = Mathf.Min(1f, (panel.width - 36f) / 1050f);
        float x = panel.x + 18f;
        DrawControl(ref x, controlsY, Key(mod, "Pause"), _playback.IsPaused ? "Play" : "Pause", 112f);
        DrawControl(ref x, controlsY, Key(mod, "SpeedDown") + "  " + Key(mod, "SpeedUp"), "Speed " + _playback.Speed.ToString("0.##") + "x", 178f);
        DrawControl(ref x, controlsY, Key(mod, "FreeCamera"), "Camera", 120f);
        DrawControl(ref x, controlsY, Key(mod, "FocusPrevious") + "  " + Key(mod, "FocusNext"), "Change Focus", 178f);
        DrawControl(ref x, controlsY, Key(mod, "GreenScreen"), "Green screen", 156f);
        DrawControl(ref x, controlsY, Key(mod, "FocusOffset"), "Focus offset", 146f);
        DrawControl(ref x, controlsY, Key(mod, "ExitReplay"), "Menu", 93f);

        // The second row restarts at the left edge 43 px lower. Both rows are laid out only by the
        // running x that DrawControl advances.
        x = panel.x + 18f;
        controlsY += 43f;
        DrawControl(ref x, controlsY, Key(mod, "SeekBack") + "  " + Key(mod, "SeekForward"), "Seek · Alt frame · Shift marker", 285f);
        DrawControl(ref x, controlsY, Key(mod, "ToggleUI"), "Cycle UI", 130f);
        DrawControl(ref x, controlsY, Key(mod, "SoftBallLock"), _playback.SoftBallLock ? "Soft camera lock: ON" : "Soft camera lock: OFF", 190f);
        DrawControl(ref x, controlsY, Key(mod, "BallHardLock"), _playback.BallHardLock ? "Hard camera lock: ON" : "Hard camera lock: OFF", 188f);
        DrawControl(ref x, controlsY, Key(mod, "OtherMenu"), "More", 102f, true);
        DrawControl(ref x, controlsY, Key(mod, "ReplayMenu"), "Replays", 140f);
    }

    /// <summary>
    /// Turns a binding id into short text for a key pill. It returns "?" when there is no mod
    /// instance, and gives the arrow keys and comma and period compact forms. Every other key shows
    /// its KeyCode name.
    /// </summary>
    private static string Key(BeetleballReplayMod mod, string id)
    {
        if (mod == null) return "?";
        KeyCode code = mod.GetBinding(id);
        switch (code)
        {
            case KeyCode.LeftArrow:
                return "Left";
            case KeyCode.RightArrow:
                return "Right";
            case KeyCode.Comma:
                return ",";
            case KeyCode.Period:
                return ".";
            default:
                return code.ToString();
        }
    }

    /// <summary>
    /// Draws one key-hint pill, made of a rounded box, a key badge and a label, at x, then moves x
    /// past it. The optional yellow flag switches all three parts to the highlighted style used for
    /// the More hint.
    /// </summary>
    private void DrawControl(ref float x, float y, string key, string label, float width, bool yellow = false)
    {
        width *= _controlScale;
        Rect pill = new Rect(x, y, width, 35f);
        GUI.Box(pill, string.Empty, yellow ? _moreControlPillStyle : _controlPillStyle);
        // The key box grows 7 px per character from a 24 px base, with a minimum of 36 px and a
        // maximum of 48% of the pill. A one-letter key gets 36 px. "Space" wants 59 px, but in an
        // unscaled 112 px pill it is capped at 53.76 px.
        float keyWidth = Mathf.Clamp(24f + key.Length * 7f, 36f, width * 0.48f);
        Rect keyRect = new Rect(pill.x + 5f, pill.y + 4f, keyWidth, pill.height - 8f);
        GUI.Box(keyRect, key, yellow ? _moreControlKeyStyle : _controlKeyStyle);
        GUI.Label(new Rect(keyRect.xMax + 7f, pill.y + 2f, pill.xMax - keyRect.xMax - 11f, pill.height - 4f),
            label, yellow ? _moreControlLabelStyle : _centerStyle);
        // Advances past this pill plus an 8 px gap scaled the same way, so the next call draws
        // right after it.
        x += width + 8f * _controlScale;
    }

    /// <summary>
    /// Draws replay events above and on the seek bar. Bookmarks appear as gold stars, goals as thin
    /// bars in the scoring team's colour, and all other event kinds are skipped. Hover labels come
    /// from the current event's mouse position within the same pass. Returns early on a zero
    /// duration, because every position divides by it.
    /// </summary>
    private void DrawGoalMarkers(Rect progress)
    {
        if (_playback.Data.Duration <= 0f)
            return;

        Event current = Event.current;
        for (int i = 0; i < _playback.Data.Events.Count; i++)
        {
            ReplayEvent marker = _playback.Data.Events[i];
            if (marker.Kind == ReplayEventKind.Bookmark)
            {
                // The marker position is the event time as a fraction of the duration, clamped to
                // the bar. A bookmark at 30 s in a 120 s replay sits a quarter of the way along.
                float markerX = progress.x + Mathf.Clamp01(marker.Time / _playback.Data.Duration) * progress.width;
                Color previousBookmarkColour = GUI.color;
                GUI.color = new Color(1f, 0.82f, 0.08f, 1f);
                Rect starRect = new Rect(markerX - 9f, progress.y - 22f, 18f, 20f);
                GUI.Label(starRect, "★", _centerStyle);
                GUI.color = previousBookmarkColour;
                if (starRect.Contains(current.mousePosition))
                    GUI.Label(new Rect(markerX - 70f, progress.y - 43f, 140f, 22f), "Star  " + ReplayBrowserUI.FormatTime(marker.Time), _centerStyle);
                continue;
            }

            if (marker.Kind != ReplayEventKind.Goal)
                continue;
            // The recorded team number is passed through GetDisplayedTeam, so markers follow the
            // team colours as the playback currently displays them. Any team other than Blue is
            // drawn and labelled as red.
            TeamType displayedTeam = _playback.GetDisplayedTeam((TeamType)marker.Int0);
            float x = progress.x + Mathf.Clamp01(marker.Time / _playback.Data.Duration) * progress.width;
            Color previous = GUI.color;
            GUI.color = displayedTeam == TeamType.Blue ? new Color(0.25f, 0.72f, 1f) : new Color(1f, 0.28f, 0.22f);
            Rect rect = new Rect(x - 2f, progress.y - 3f, 4f, progress.height + 6f);
            GUI.Box(rect, string.Empty, _solidStyle);
            GUI.color = previous;
            if (rect.Contains(current.mousePosition))
            {
                string name = displayedTeam == TeamType.Blue ? "Blue goal" : "Red goal";
                GUI.Label(new Rect(x - 60f, progress.y - 27f, 120f, 22f), name + "  " + ReplayBrowserUI.FormatTime(marker.Time), _centerStyle);
            }
        }
    }

    private void DrawPanel(Rect panel)
    {
        GUI.Box(panel, string.Empty, _panelStyle);
    }

    /// <summary>
    /// Builds every style once, called lazily by the Draw methods. Buttons, toggles and key badges
    /// share one font from ReplayBrowserUI, set to white, centred, 12–13 px text, and differ only
    /// in their colours.
    /// </summary>
    private void InitializeStyles()
    {
        _panelStyle = ReplayBrowserUI.RoundedStyle(new Color(0.030f, 0.040f, 0.055f, 0.95f), new Color(0.16f, 0.21f, 0.28f, 1f), 16);
        _trackStyle = ReplayBrowserUI.RoundedStyle(new Color(0.08f, 0.10f, 0.13f, 1f), new Color(0.16f, 0.20f, 0.26f, 1f), 7);
        _fillStyle = ReplayBrowserUI.RoundedStyle(new Color(0.15f, 0.65f, 1f, 1f), new Color(0.29f, 0.76f, 1f, 1f), 7);
        _solidStyle = SolidStyle(Color.white);
        _labelStyle = ReplayBrowserUI.NewTextStyle(13, new Color(0.84f, 0.88f, 0.92f), FontStyle.Normal, TextAnchor.MiddleLeft);
        _centerStyle = ReplayBrowserUI.NewTextStyle(13, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter);
        _titleStyle = ReplayBrowserUI.NewTextStyle(16, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter);
        _buttonStyle = ReplayBrowserUI.RoundedStyle(new Color(0.10f, 0.14f, 0.19f, 1f), new Color(0.28f, 0.37f, 0.48f, 1f), 10);
        _buttonStyle.font = ReplayBrowserUI.FindFredokaFont();
        _buttonStyle.fontSize = 13;
        _buttonStyle.normal.textColor = Color.white;
        _buttonStyle.alignment = TextAnchor.MiddleCenter;
        _toggleOnStyle = ReplayBrowserUI.RoundedStyle(new Color(0.10f, 0.48f, 0.72f, 1f), new Color(0.43f, 0.82f, 1f, 1f), 10);
        _toggleOnStyle.font = ReplayBrowserUI.FindFredokaFont();
        _toggleOnStyle.fontSize = 13;
        _toggleOnStyle.normal.textColor = Color.white;
        _toggleOnStyle.alignment = TextAnchor.MiddleCenter;
        _controlPillStyle = ReplayBrowserUI.RoundedStyle(new Color(0.075f, 0.095f, 0.125f, 0.98f), new Color(0.18f, 0.24f, 0.32f, 1f), 11);
        _controlKeyStyle = ReplayBrowserUI.RoundedStyle(new Color(0.15f, 0.21f, 0.29f, 1f), new Color(0.28f, 0.68f, 1f, 1f), 8);
        _controlKeyStyle.font = ReplayBrowserUI.FindFredokaFont();
        _controlKeyStyle.fontSize = 12;
        _controlKeyStyle.normal.textColor = Color.white;
        _controlKeyStyle.alignment = TextAnchor.MiddleCenter;
        _moreControlPillStyle = ReplayBrowserUI.RoundedStyle(new Color(0.96f, 0.70f, 0.06f, 1f), new Color(1f, 0.86f, 0.24f, 1f), 11);
        _moreControlKeyStyle = ReplayBrowserUI.RoundedStyle(new Color(0.36f, 0.25f, 0.035f, 1f), new Color(0.62f, 0.43f, 0.055f, 1f), 8);
        _moreControlKeyStyle.font = ReplayBrowserUI.FindFredokaFont();
        _moreControlKeyStyle.fontSize = 12;
        _moreControlKeyStyle.normal.textColor = Color.white;
        _moreControlKeyStyle.alignment = TextAnchor.MiddleCenter;
        _moreControlLabelStyle = ReplayBrowserUI.NewTextStyle(13, new Color(0.10f, 0.075f, 0.020f, 1f), FontStyle.Normal, TextAnchor.MiddleCenter);
        _stylesReady = true;
    }

    /// <summary>
    /// Makes a style whose background is a 1×1 texture of the given colour, which GUI.Box stretches
    /// to any rect. The goal markers use the white one and tint it through GUI.color.
    /// </summary>
    private static GUIStyle SolidStyle(Color colour)
    {
        Texture2D texture = new Texture2D(1, 1);
        // HideAndDontSave together with DontDestroyOnLoad keeps the texture alive across scene
        // loads, so the cached style never ends up with a destroyed background.
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixel(0, 0, colour);
        texture.Apply();
        UnityEngine.Object.DontDestroyOnLoad(texture);
        GUIStyle style = new GUIStyle();
        style.normal = new GUIStyleState();
        style.normal.background = texture;
        return style;
    }
}
