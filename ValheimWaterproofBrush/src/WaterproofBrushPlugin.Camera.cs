/*
 * Runs a client-local free camera that lets the waterproofing brush reach further while the
 * character's body stays pinned in place. TickBrushCamera reads the keyboard shortcut or the
 * two-stick controller chord once per frame through CameraToggleInput, then starts or stops the
 * camera, or flies it. LateUpdate re-pins the body, reapplies the flight pose and rescans the body
 * renderers. StartBrushCamera saves the game camera's pose, FOV and near clip and the sky camera's
 * FOV, and StopBrushCamera puts them back. EnsureBrushSession is checked on every path and tears
 * everything down once the brush, player or GameCamera stops matching the session.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterproofCameraLogic;

// Standalone, client-local free camera. The waterproofing ray is refreshed
// from GameCamera.instance every frame, so the extended reach uses the real camera pose.
public sealed partial class WaterproofBrushPlugin
{
    /// <summary>
    /// Toggle state machine: Step returns true on the frame a toggle fires, and Reset and
    /// CancelPending clear whatever it is waiting on.
    /// </summary>
    private readonly CameraToggleInput _cameraToggle = new CameraToggleInput();

    /// <summary>
    /// Maps each hidden renderer to its forceRenderingOff value before hiding, so restoring puts
    /// back the original flag rather than forcing false.
    /// </summary>
    private readonly Dictionary<Renderer, bool> _hiddenBody = new Dictionary<Renderer, bool>();
    /// <summary>
    /// Reusable scratch lists for the renderer scan, cleared after each use so no per-scan lists
    /// are allocated.
    /// </summary>
    private readonly List<Renderer> _bodyRenderers = new List<Renderer>(32);
    private readonly List<Renderer> _retiredBody = new List<Renderer>(8);
    /// <summary>
    /// Frame number of the last TickBrushCamera run, so a second call in the same frame does
    /// nothing.
    /// </summary>
    private int _cameraFrame = -1;
    private ConfigEntry<KeyboardShortcut> _cameraKey;
    private ConfigEntry<KeyboardShortcut> _cameraResetKey;
    private ConfigEntry<bool> _cameraController;
    private ConfigEntry<bool> _cameraHideBody;
    private ConfigEntry<bool> _cameraExitDamage;
    private ConfigEntry<float> _cameraSpeed;
    private ConfigEntry<float> _cameraFast;
    private ConfigEntry<float> _cameraRadius;
    private ConfigEntry<float> _cameraReach;
    private ConfigEntry<float> _cameraPitch;
    private ConfigEntry<float> _cameraFov;
    private bool _paintCamera;
    private bool _cameraChord;
    /// <summary>
    /// Unscaled time before which camera input counts as suppressed; start and stop each set it 0.2
    /// s ahead.
    /// </summary>
    private float _cameraSuppressUntil;
    private float _nextBodyScan;
    private float _flightYaw;
    private float _flightPitch;
    private float _flightFov;
    private Player _cameraPlayer;
    private GameCamera _paintGameCamera;
    private Camera _paintLens;
    private Camera _paintSky;
    /// <summary>
    /// Body position captured at start; the body is held here and the camera radius is measured
    /// from 1 m above it.
    /// </summary>
    private Vector3 _bodyAnchor;
    private Vector3 _flightPosition;
    private Vector3 _previousCameraPosition;
    private Quaternion _flightRotation;
    private Quaternion _previousCameraRotation;
    private float _previousFov;
    private float _previousSkyFov;
    private float _previousNearClip;
    /// <summary>
    /// Reflection handles into the plugin registered as "valheim.buildcamera", resolved once by
    /// ReleaseExternalBuildCamera.
    /// </summary>
    private BaseUnityPlugin _externalBuildCamera;
    private FieldInfo _externalCameraActive;
    private MethodInfo _externalCameraStop;

    internal bool WaterproofCameraActive { get { return Ready && _paintCamera; } }
    /// <summary>
    /// Input stays blocked while both stick buttons are held, during the 0.2 s window after a start
    /// or stop, and while ClearBuildingView is capturing.
    /// </summary>
    internal bool CameraInputSuppressed { get { return _cameraChord || Time.unscaledTime < _cameraSuppressUntil || ValheimBuildCamera.ClearBuildingView.Capturing; } }
    internal bool CameraOwnsControls { get { return WaterproofCameraActive || CameraInputSuppressed; } }
    /// <summary>
    /// Clamped again to the entry's 5–50 m range, so a hand-edited config value cannot push reach
    /// outside it; the second argument matches the entry's default.
    /// </summary>
    internal float CameraWaterproofReach { get { return CameraMath.Clamp(_cameraReach.Value, 50f, 5f, 50f); } }
    private float CameraRadius { get { return CameraMath.Clamp(_cameraRadius.Value, 50f, 8f, 50f); } }

    /// <summary>
    /// ClearBuildingView is initialized and migrated right after the reset key is bound because
    /// MigrateReset takes that entry.
    /// </summary>
    private void BindCameraConfig()
    {
        _cameraKey = Config.Bind("Camera controls", "ToggleKey", new KeyboardShortcut(KeyCode.F6),
            "Enter/leave waterproofing free camera; only while Waterproof Brush is equipped.");
        _cameraResetKey = Config.Bind("Camera controls", "ResetViewKey", new KeyboardShortcut(KeyCode.F7),
            "Reset the active waterproofing camera.");
        ValheimBuildCamera.ClearBuildingView.Initialize(this);
        ValheimBuildCamera.ClearBuildingView.MigrateReset(_cameraResetKey);
        _cameraController = Config.Bind("Camera controls", "ControllerStickToggle", true,
            "Press both stick buttons together to toggle. Release both before toggling again.");
        _cameraHideBody = Config.Bind("Camera view", "HideLocalPlayer", true,
            "Hide the local character on this client during waterproofing camera. Your body remains in the world.");
        _cameraExitDamage = Config.Bind("Camera safety", "ExitOnDamage", true,
            "Return to the normal camera when your body takes damage.");
        _cameraSpeed = CameraFloat("MoveSpeed", 6f, 1f, 15f, "Flight speed in metres per second.");
        _cameraFast = CameraFloat("FastMultiplier", 2f, 1f, 3f, "Hold Run to fly faster.");
        _cameraRadius = CameraFloat("CameraRadius", 50f, 8f, 50f, "Free-camera radius in metres from your body.");
        _cameraReach = CameraFloat("WaterproofReach", 50f, 5f, 50f, "Waterproofing reach in metres from your body, only in free camera.");
        _cameraPitch = CameraFloat("StartingPitch", 50f, 20f, 75f, "Initial downward viewing angle.");
        _cameraFov = CameraFloat("FieldOfView", 45f, 25f, 75f, "Initial FOV. Page Up/Down zoom outside menus.");
    }

    /// <summary>
    /// Every float setting lands in the "Waterproofing camera" section with an
    /// AcceptableValueRange; the getters and movement code clamp to the same bounds again.
    /// </summary>
    private ConfigEntry<float> CameraFloat(string key, float value, float min, float max, string description)
    {
        return Config.Bind("Waterproofing camera", key, value,
            new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Returns true while the session may continue; with the camera active it also requires the
    /// same player, the same GameCamera instance and a live lens. On failure it stops the camera,
    /// clears hover, resets the toggle and clears chord and suppression state, so nothing carries
    /// into the next session.
    /// </summary>
    internal bool EnsureBrushSession()
    {
        if (Application.isBatchMode) return false;
        Player player = Player.m_localPlayer;
        // CanStay receives three facts: whether the brush is selected, whether the player exists
        // and is alive, and whether the player is teleporting, in a cutscene, attached or driving
        // a doodad.
        bool stillValid = isActiveAndEnabled && BrushSessionRules.CanStay(BrushSelected(player),
            player && !player.IsDead(), player && (player.IsTeleporting() || player.InCutscene() || player.IsAttached() || player.GetDoodadController() != null));
        if (stillValid && _paintCamera)
            stillValid = player == _cameraPlayer && _paintGameCamera && _paintGameCamera == GameCamera.instance && _paintLens;
        if (stillValid) return true;
        StopBrushCamera("Brush unequipped or player/camera changed");
        ClearHover();
        _cameraToggle.Reset(true); _cameraChord = false; _cameraSuppressUntil = 0f;
        return false;
    }

    internal void TickBrushCamera()
    {
        // Ready and the frame guard come first, so repeated calls within one frame cannot read
        // input or move the camera twice.
        if (!Ready || Application.isBatchMode || _cameraFrame == Time.frameCount) return;
        _cameraFrame = Time.frameCount;
        try
        {
            if (!EnsureBrushSession()) return;
            // Runs every frame, even when the free camera is off, so the other build camera is
            // shut down while the brush session holds.
            ReleaseExternalBuildCamera();
            if (ZInput.instance == null || !Application.isFocused) return;

            // Stick buttons are read from both ZInput and the Input System gamepad and OR'd, so
            // either source can form the chord.
            bool left = ZInput.GetButton("JoyLStick"), right = ZInput.GetButton("JoyRStick");
            Gamepad pad = Gamepad.current;
            if (pad != null) { left |= pad.leftStickButton.isPressed; right |= pad.rightStickButton.isPressed; }
            bool modal = CameraModal();
            // The chord only counts when the controller toggle is enabled and no menu is open;
            // while both sticks are held, _cameraChord suppresses movement.
            bool chord = _cameraController.Value && !modal;
            _cameraChord = chord && left && right;
            // The keyboard toggle is gated by !modal and the chord by `chord`. Returning right
            // after a toggle keeps the start or stop frame from also moving the camera.
            if (_cameraToggle.Step(Time.frameCount, _cameraKey.Value.IsDown(), !modal, left, right, chord, Time.unscaledDeltaTime))
            {
                if (_paintCamera) StopBrushCamera("Toggled off");
                else StartBrushCamera(Player.m_localPlayer);
                return;
            }
            if (!_paintCamera) return;
            // Escape only exits when no menu is open, so closing a menu with Escape does not also
            // leave the camera.
            if (!modal && ZInput.GetKeyDown(KeyCode.Escape)) { StopBrushCamera("Escape"); return; }
            // Order matters: pin the body, optionally reset, move, then write the pose, so the
            // camera always lands on the latest computed pose.
            KeepWaterproofBodyStill();
            if (!modal && _cameraResetKey.Value.IsDown()) ResetWaterproofCamera();
            if (!modal && !CameraInputSuppressed) MoveWaterproofCamera();
            ApplyWaterproofCameraPose();
        }
        catch (Exception ex) { StopBrushCamera("Camera error"); ReportOnce("waterproof.camera", ex); }
    }

    /// <summary>
    /// True only for a living player who is not teleporting or in a cutscene, with no inventory,
    /// radial, menu, console, store, text input, map or focused chat open, and outside the game's
    /// own free-fly camera.
    /// </summary>
    internal static bool CanUseTool(Player player)
    {
        return player && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
            !InventoryGui.IsVisible() && !Hud.InRadial() && !Menu.IsVisible() && !Console.IsVisible() &&
            !StoreGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen() && (!Chat.instance || !Chat.instance.HasFocus()) &&
            !GameCamera.InFreeFly();
    }

    private static bool CameraModal()
    {
        // A NullReferenceException from any UI query is treated as modal, so a half-initialized UI
        // blocks camera input instead of letting it through.
        try { return !CanUseTool(Player.m_localPlayer) || UnifiedPopup.IsVisible() || (TextViewer.instance && TextViewer.instance.IsVisible()) || PlayerCustomizaton.IsBarberGuiVisible() || (ZNet.instance && Player.m_localPlayer && Game.IsPaused()); }
        catch (NullReferenceException) { return true; }
    }

    private void StartBrushCamera(Player player)
    {
        if (!BrushSelected(player) || CameraModal()) return;
        // Entry requires standing on ground and not swimming; the player is told why when this
        // fails.
        if (!player.IsOnGround() || player.IsSwimming()) { Tell(player, "Stand on solid ground to enter the waterproofing camera."); return; }
        _paintGameCamera = GameCamera.instance;
        _paintLens = _paintGameCamera ? _paintGameCamera.GetComponent<Camera>() : null;
        // Aborts without any change if there is no Camera component or the game's free-fly is
        // active.
        if (!_paintLens || GameCamera.InFreeFly()) return;
        _paintSky = _paintGameCamera.m_skyCamera;
        _cameraPlayer = player;
        _bodyAnchor = player.transform.position;
        _previousCameraPosition = _paintGameCamera.transform.position;
        _previousCameraRotation = _paintGameCamera.transform.rotation;
        _previousFov = _paintLens.fieldOfView;
        _previousNearClip = _paintLens.nearClipPlane;
        // Without a sky camera, the main FOV is saved in its place.
        _previousSkyFov = _paintSky ? _paintSky.fieldOfView : _previousFov;
        _paintCamera = true;
        // Auto-run is cancelled and all controls zeroed so the body does not keep walking when the
        // camera takes over.
        player.m_autoRun = false; player.StopMovement();
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        // Damage subscription; StopBrushCamera removes it.
        player.m_onDamaged += WaterproofCameraDamaged;
        ResetWaterproofCamera(); HideWaterproofBody();
        // Movement is blocked for 0.2 s after entering, then the pose is written right away so the
        // first frame already shows the free camera.
        _cameraSuppressUntil = Time.unscaledTime + 0.20f; ApplyWaterproofCameraPose();
        Logger.LogInfo("[waterproof.camera] ON; radius=" + CameraRadius + "; waterproof reach=" + CameraWaterproofReach);
    }

    /// <summary>
    /// Yaw comes from the player's eye; pitch and FOV come from config. The focus point is 5 m
    /// ahead of the anchor along that yaw and 1 m up, and the camera is backed off 12 m along the
    /// view. At pitch 50 that is about 9.19 m up and 7.71 m back, so roughly 9.58 m from the clamp
    /// centre. With radius 8, ClampWaterproofCamera pulls it in.
    /// </summary>
    private void ResetWaterproofCamera()
    {
        _flightYaw = _cameraPlayer.m_eye.rotation.eulerAngles.y;
        _flightPitch = CameraMath.Clamp(_cameraPitch.Value, 50f, 20f, 75f);
        _flightFov = CameraMath.Clamp(_cameraFov.Value, 45f, 25f, 75f);
        _flightRotation = Quaternion.Euler(_flightPitch, _flightYaw, 0f);
        Vector3 focus = _bodyAnchor + Quaternion.Euler(0f, _flightYaw, 0f) * Vector3.forward * 5f + Vector3.up;
        _flightPosition = focus - _flightRotation * Vector3.forward * 12f;
        ClampWaterproofCamera();
    }

    private void MoveWaterproofCamera()
    {
        // dt is capped at 0.05 s so a frame hitch cannot fling the camera far in one step.
        float dt = CameraMath.Clamp(Time.unscaledDeltaTime, 0f, 0f, 0.05f);
        Vector2 look = Vector2.zero;
        if (ZInput.IsMouseActive())
        {
            look = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive() ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens);
            if (PlayerController.m_invertMouse) look.y *= -1f;
        }
        else if (ZInput.IsGamepadActive())
        {
            // Right-stick look turns up to 110 degrees per second, scaled by the game's gamepad
            // sensitivity and honouring its invert settings.
            look = new Vector2(BrushCameraCompatibility.StickInput.RightStickX(), -BrushCameraCompatibility.StickInput.RightStickY()) * 110f * dt * PlayerController.m_gamepadSens;
            if (PlayerController.m_invertCameraX) look.x *= -1f;
            if (PlayerController.m_invertCameraY) look.y *= -1f;
        }
        // Yaw wraps into 0–360; pitch is held between -80 and 85 degrees.
        _flightYaw = Mathf.Repeat(_flightYaw + look.x, 360f);
        _flightPitch = Mathf.Clamp(_flightPitch - look.y, -80f, 85f);
        // Page Up and Page Down change FOV at 25 degrees per second within 25–75.
        if (ZInput.GetKey(KeyCode.PageUp)) _flightFov -= 25f * dt;
        if (ZInput.GetKey(KeyCode.PageDown)) _flightFov += 25f * dt;
        _flightFov = Mathf.Clamp(_flightFov, 25f, 75f);
        _flightRotation = Quaternion.Euler(_flightPitch, _flightYaw, 0f);

        // Each axis combines the digital buttons with the left stick; Jump lifts and Crouch
        // lowers.
        float right = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + BrushCameraCompatibility.StickInput.LeftStickX();
        float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) - BrushCameraCompatibility.StickInput.LeftStickY();
        float lift = ((ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) ? 1f : 0f) - ((ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) ? 1f : 0f);
        CameraMath.NormalizeInput(ref right, ref lift, ref forward);
        // Inputs are normalized, turned into a world vector relative to the current yaw and pitch,
        // then normalized again before scaling by speed.
        MovementVector motion = CameraMath.ViewRelativeMovement(_flightYaw, _flightPitch, right, lift, forward);
        CameraMath.NormalizeInput(ref motion.X, ref motion.Y, ref motion.Z);
        float speed = CameraMath.Clamp(_cameraSpeed.Value, 6f, 1f, 15f);
        // Run multiplies speed by 1–3; for example 6 m/s × 2 over a capped 0.05 s frame moves 0.6
        // m.
        if (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")) speed *= CameraMath.Clamp(_cameraFast.Value, 2f, 1f, 3f);
        _flightPosition += new Vector3(motion.X, motion.Y, motion.Z) * speed * dt;
        ClampWaterproofCamera();
    }

    /// <summary>
    /// Keeps the camera inside CameraRadius of the point 1 m above the body anchor; called after
    /// every reset and move.
    /// </summary>
    private void ClampWaterproofCamera()
    {
        Vector3 focus = _bodyAnchor + Vector3.up;
        Vector3 offset = _flightPosition - focus;
        CameraMath.ClampToSphere(ref offset.x, ref offset.y, ref offset.z, CameraRadius);
        _flightPosition = focus + offset;
    }

    private void KeepWaterproofBodyStill()
    {
        if (!_cameraPlayer) return;
        // Any drift beyond 1 cm (squared distance 0.0001) snaps the body back, and SyncTransforms
        // pushes the new position to physics immediately.
        if ((_cameraPlayer.transform.position - _bodyAnchor).sqrMagnitude > 0.0001f)
        {
            _cameraPlayer.transform.position = _bodyAnchor;
            Physics.SyncTransforms();
        }
        _cameraPlayer.StopMovement();
    }

    /// <summary>
    /// Writes only values that changed. The near clip becomes the smaller of the saved value and
    /// 0.1, and the sky camera's FOV is kept equal to the flight FOV.
    /// </summary>
    internal void ApplyWaterproofCameraPose()
    {
        if (!_paintCamera || !_paintLens || !_paintGameCamera) return;
        Transform t = _paintGameCamera.transform;
        if (!t.position.Equals(_flightPosition) || !t.rotation.Equals(_flightRotation))
            t.SetPositionAndRotation(_flightPosition, _flightRotation);
        if (_paintLens.fieldOfView != _flightFov) _paintLens.fieldOfView = _flightFov;
        float neutralNear = Mathf.Min(_previousNearClip, 0.1f);
        if (_paintLens.nearClipPlane != neutralNear) _paintLens.nearClipPlane = neutralNear;
        if (_paintSky && _paintSky.fieldOfView != _flightFov) _paintSky.fieldOfView = _flightFov;
    }

    private void HideWaterproofBody()
    {
        // With hiding turned off in config, any renderers hidden earlier are shown again instead.
        if (!_cameraHideBody.Value) { RestoreWaterproofBody(); return; }
        GameObject visual = _cameraPlayer ? _cameraPlayer.GetVisual() : null;
        if (!visual) return;
        _bodyRenderers.Clear();
        visual.GetComponentsInChildren(true, _bodyRenderers);
        foreach (Renderer renderer in _bodyRenderers)
        {
            if (!renderer) continue;
            // The original flag is recorded only the first time a renderer is seen, so later scans
            // do not save the already-forced true as the original.
            if (!_hiddenBody.ContainsKey(renderer)) _hiddenBody.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
        // Restore tracked renderers that disappeared with an old visual and
        // renderers that are no longer under the current visual.
        _retiredBody.Clear();
        foreach (KeyValuePair<Renderer, bool> item in _hiddenBody)
        {
            // Destroyed renderers cannot be restored and are only dropped. Removal waits until
            // after the loop because the dictionary cannot change during enumeration.
            if (!item.Key) _retiredBody.Add(item.Key);
            else if (item.Key.transform != visual.transform && !item.Key.transform.IsChildOf(visual.transform))
            { item.Key.forceRenderingOff = item.Value; _retiredBody.Add(item.Key); }
        }
        foreach (Renderer retired in _retiredBody) _hiddenBody.Remove(retired);
        _retiredBody.Clear();
        _bodyRenderers.Clear();
    }

    /// <summary>
    /// Each renderer is restored inside its own try, so one failure does not stop the rest;
    /// tracking is then cleared.
    /// </summary>
    private void RestoreWaterproofBody()
    {
        foreach (KeyValuePair<Renderer, bool> item in _hiddenBody)
        {
            try { if (item.Key) item.Key.forceRenderingOff = item.Value; }
            catch (Exception ex) { ReportOnce("camera.renderer.restore", ex); }
        }
        _hiddenBody.Clear();
        _bodyRenderers.Clear();
        _retiredBody.Clear();
    }

    /// <summary>
    /// Cancels any pending toggle even when inactive. Clearing _paintCamera before cleanup makes
    /// any nested or repeated call return early.
    /// </summary>
    internal void StopBrushCamera(string reason)
    {
        _cameraToggle.CancelPending();
        if (!_paintCamera) return;
        _paintCamera = false;
        ValheimBuildCamera.ClearBuildingView.Stop();
        try { if (_cameraPlayer) _cameraPlayer.m_onDamaged -= WaterproofCameraDamaged; }
        catch (Exception ex) { ReportOnce("camera.damage.restore", ex); }
        RestoreWaterproofBody();
        try
        {
            if (_paintLens) { _paintLens.fieldOfView = _previousFov; _paintLens.nearClipPlane = _previousNearClip; }
            if (_paintSky) _paintSky.fieldOfView = _previousSkyFov;
            // Return the camera to the pose it had before the free camera started.
            if (_cameraPlayer && _cameraPlayer == Player.m_localPlayer && !_cameraPlayer.IsTeleporting() && !_cameraPlayer.InCutscene() && !_cameraPlayer.IsAttached() && _cameraPlayer.GetDoodadController() == null && (_cameraPlayer.transform.position - _bodyAnchor).sqrMagnitude < 1f && _paintGameCamera && _paintGameCamera == GameCamera.instance && !GameCamera.InFreeFly())
                _paintGameCamera.transform.SetPositionAndRotation(_previousCameraPosition, _previousCameraRotation);
        }
        catch (Exception ex) { ReportOnce("camera.pose.restore", ex); }
        _cameraPlayer = null; _paintGameCamera = null; _paintLens = null; _paintSky = null;
        // Suppression also runs for 0.2 s after leaving, so the exit input does not carry into
        // normal play.
        _cameraSuppressUntil = Time.unscaledTime + 0.20f;
        ClearHover();
        Logger.LogInfo("[waterproof.camera] OFF: " + reason);
    }

    private void WaterproofCameraDamaged(float damage, Character attacker)
    {
        // Only positive damage counts, and only when ExitOnDamage is enabled.
        if (_paintCamera && _cameraExitDamage.Value && damage > 0f) StopBrushCamera("Player damaged");
    }

    /// <summary>
    /// Re-pins the body and reapplies the pose each LateUpdate; body renderers are rescanned every
    /// 0.25 s to hide new ones and release ones left behind.
    /// </summary>
    private void LateUpdate()
    {
        if (!Ready || Application.isBatchMode) return;
        try
        {
            if (!EnsureBrushSession() || !_paintCamera) return;
            KeepWaterproofBodyStill();
            ApplyWaterproofCameraPose();
            if (Time.unscaledTime >= _nextBodyScan) { HideWaterproofBody(); _nextBodyScan = Time.unscaledTime + 0.25f; }
        }
        catch (Exception ex) { StopBrushCamera("Camera error"); ReportOnce("waterproof.camera.late", ex); }
    }

    /// <summary>
    /// Disabling fully resets toggle, chord and suppression state on top of stopping the camera.
    /// </summary>
    private void OnDisable() { StopBrushCamera("Plugin disabled"); _cameraToggle.Reset(true); _cameraChord = false; _cameraSuppressUntil = 0f; }
    /// <summary>
    /// Losing focus stops the camera and resets the toggle, so no half-pressed chord survives the
    /// switch.
    /// </summary>
    private void OnApplicationFocus(bool focused) { ValheimBuildCamera.ClearBuildingView.FocusChanged(focused); if (!focused) { StopBrushCamera("Focus lost"); _cameraToggle.Reset(true); } }
    private void OnGUI() { if (Ready && !Headless) ValheimBuildCamera.ClearBuildingView.Draw(WaterproofCameraActive, CameraModal()); }

    /// <summary>
    /// Looks up the other plugin lazily; if it is not loaded, nothing is cached and the lookup is
    /// retried on the next call. Once found, it caches its `_active` field and StopCamera method
    /// and patches StartCamera with a prefix. Whenever that plugin is active it is stopped; without
    /// a stop method an exception is thrown, and TickBrushCamera's catch stops this camera and
    /// reports it.
    /// </summary>
    private void ReleaseExternalBuildCamera()
    {
        if (!_externalBuildCamera)
        {
            if (!Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out PluginInfo info) || !info.Instance) return;
            _externalBuildCamera = info.Instance;
            Type type = _externalBuildCamera.GetType();
            _externalCameraActive = AccessTools.Field(type, "_active");
            _externalCameraStop = AccessTools.Method(type, "StopCamera", new[] { typeof(string), typeof(bool) });
            MethodInfo start = AccessTools.Method(type, "StartCamera", new[] { typeof(Player) });
            if (start != null && _harmony != null)
                _harmony.Patch(start, prefix: new HarmonyMethod(typeof(WaterproofBrushPlugin), nameof(AllowStandaloneBuildCameraStart)));
        }
        if (_externalCameraActive != null && (bool)_externalCameraActive.GetValue(_externalBuildCamera))
        {
            if (_externalCameraStop == null) throw new InvalidOperationException("Exit the standalone build camera before using the waterproof brush.");
            _externalCameraStop.Invoke(_externalBuildCamera, new object[] { "Waterproof Brush selected", false });
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the other plugin's StartCamera, so it cannot start
    /// while the brush is selected.
    /// </summary>
    private static bool AllowStandaloneBuildCameraStart()
    {
        return !BrushSelected(Player.m_localPlayer);
    }
}
