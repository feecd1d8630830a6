/*
 * Swaps the environment the game passes to EnvMan.SetEnv for a fog-free copy of the "Clear" preset
 * at full day intensity, and forces the sun-angle fraction to 0.5. It still records the real
 * request so the real environment can be reapplied when the view turns off. Tick reads input once
 * per frame and Draw offers an on-screen button; both route into Toggle. Mist renderers, found by
 * Update postfixes, are switched off just before the main camera culls and restored after it
 * renders, so other cameras and game logic see them unchanged. A lease in the AppDomain lets only
 * one loaded copy of this class act at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimBuildCamera {
    public static class ClearBuildingView {
        /// <summary>
        /// Edge-detects the gamepad chord so one press gives one toggle.
        /// </summary>
        private static readonly ClearViewInput input = new ClearViewInput();
        /// <summary>
        /// Frame of the last processed input step; -1 makes sure the first Tick is never skipped.
        /// </summary>
        private static int inputFrame = -1;
        /// <summary>
        /// Bound once to EnvMan.SetEnv so RefreshNatural can reapply the recorded environment;
        /// Harmony detours the method itself, so this call also runs the Prefix below.
        /// </summary>
        private static readonly Action<EnvMan, EnvSetup, float, float, float, float, float> ApplyEnvironment =
            (Action<EnvMan, EnvSetup, float, float, float, float, float>)Delegate.CreateDelegate(
                typeof(Action<EnvMan, EnvSetup, float, float, float, float, float>),
                AccessTools.Method(typeof(EnvMan), nameof(EnvMan.SetEnv)));
        /// <summary>
        /// Components already scanned, so each is walked only once until Stop clears the set.
        /// </summary>
        private static readonly HashSet<Component> observed = new HashSet<Component>();
        private static readonly HashSet<Renderer> mist = new HashSet<Renderer>();
        /// <summary>
        /// Maps each renderer forced off to its previous forceRenderingOff value, so RestoreMist
        /// puts back exactly what was there.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Private fields read by reflection; if a field is not found the value is null and Observe
        /// skips that source.
        /// </summary>
        private static readonly FieldInfo LocalMistParticles = AccessTools.Field(typeof(MistEmitter), "m_psystem");
        private static readonly FieldInfo DistantMistParticles = AccessTools.Field(typeof(DistantFogEmitter), "m_psystems");
        /// <summary>
        /// Identity of this copy in the shared lease, compared by reference.
        /// </summary>
        private static readonly object token = new object();
        private static readonly Dictionary<string, object> lease = SharedLease();

        /// <summary>
        /// Fetches or creates one dictionary under a fixed AppDomain key, so every copy of this
        /// class in the process shares it, even copies from separate assemblies; "owner" holds the
        /// active copy's token and "release" its Stop action.
        /// </summary>
        private static Dictionary<string, object> SharedLease() {
            Dictionary<string, object> existing = AppDomain.CurrentDomain.GetData("Jalrovo.CameraClearView.Lease.v1") as Dictionary<string, object>;
            if (existing == null) {
                existing = new Dictionary<string, object>();
                AppDomain.CurrentDomain.SetData("Jalrovo.CameraClearView.Lease.v1", existing);
            }
            return existing;
        }

        private static bool OwnsLease {
            get {
                object value;
                return lease.TryGetValue("owner", out value) && value == token;
            }
        }

        private static BaseUnityPlugin owner;
        private static ConfigEntry<KeyboardShortcut> key;
        private static ConfigEntry<bool> controller;
        private static bool enabled, cameraActive, blocked, warned;
        /// <summary>
        /// Unscaled time until which the listed gamepad buttons stay swallowed after the chord is
        /// released.
        /// </summary>
        private static float captureUntil;
        private static EnvMan manager;
        /// <summary>
        /// clear is the modified clone; natural is the last environment the game asked for, and the
        /// four fields below hold its intensities.
        /// </summary>
        private static EnvSetup clear, natural;
        private static float naturalDay, naturalNight, naturalMorning, naturalEvening;
        private static Camera renderingCamera;
        private static GUIStyle buttonStyle;
        private static Harmony externalHarmony;
        private static MethodInfo externalStop;

        private static bool Active {
            get { return enabled && cameraActive && owner && owner.isActiveAndEnabled && Player.m_localPlayer; }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps a repeated Initialize from registering the camera
        /// handlers twice.
        /// </summary>
        public static void Initialize(BaseUnityPlugin plugin) {
            owner = plugin;
            key = plugin.Config.Bind(
                "Controls",
                "ClearBuildingViewKey",
                new KeyboardShortcut(KeyCode.F11),
                "While free build camera is active, toggle local sunny noon and hide weather fog/Mistlands mist. " +
                "Real time/weather keep running. Restores on camera exit.");
            controller = plugin.Config.Bind(
                "Controls",
                "ClearBuildingViewController",
                true,
                "Hold left stick click and press Y (L3 + Triangle) in free build camera to toggle clear midday " +
                "lighting and mist removal.");
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
        }

        /// <summary>
        /// Any exception turns the feature off and is logged once, so a failure cannot repeat every
        /// frame.
        /// </summary>
        public static void Tick(bool active, bool menuBlocked) {
            try {
                TickCore(active, menuBlocked);
            } catch (Exception error) {
                Stop();
                Warn(error);
            }
        }

        private static void TickCore(bool active, bool menuBlocked) {
            cameraActive = active;
            blocked = menuBlocked;
            if (!active) {
                Stop();
                return;
            }
            // Several calls in one frame process input once, so a chord edge is not consumed
            // twice.
            if (inputFrame == Time.frameCount) return;
            inputFrame = Time.frameCount;
            EnsureBuildCameraCompatibility();
            // Clears forced-off state left by a render that never reached AfterCamera.
            RestoreMist();
            bool allowed = !blocked && Application.isFocused && owner && owner.isActiveAndEnabled;
            bool chord = ChordHeld();
            // Each frame the chord is held extends swallowing by 0.15 s, so releasing the two
            // buttons one after the other does not leak a press to the game.
            if (allowed && chord) captureUntil = Time.unscaledTime + 0.15f;
            if (input.Step(allowed, allowed && key != null && key.Value.IsDown(), chord)) Toggle();
        }

        private static bool ChordHeld() {
            if (controller == null || !controller.Value) return false;
            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.leftStickButton.isPressed && gamepad.buttonNorth.isPressed;
        }

        private static void Toggle() {
            try {
                if (enabled) {
                    enabled = false;
                    RestoreMist();
                    RefreshNatural();
                } else {
                    EnvMan env = EnvMan.instance;
                    if (!env || !PrepareClear(env)) {
                        Notify("Clear building view unavailable: clear weather preset was not found.");
                        return;
                    }
                    object releaseValue;
                    // Before claiming the lease, the copy that holds it is told to stop through
                    // its stored release action, and then any other ClearBuildingView type found
                    // by EnsureBuildCameraCompatibility is stopped too.
                    if (!OwnsLease && lease.TryGetValue("release", out releaseValue)) ((Action)releaseValue)();
                    if (externalStop != null) externalStop.Invoke(null, null);
                    lease["owner"] = token;
                    lease["release"] = new Action(Stop);
                    enabled = true;
                    // Existing mist sources are scanned now because the Update postfixes only
                    // catch them from the next frame; Observe requires Active, which is why
                    // enabled is set first.
                    foreach (ParticleMist effect in UnityEngine.Object.FindObjectsByType<ParticleMist>(FindObjectsSortMode.None)) Observe(effect);
                    foreach (MistEmitter emitter in UnityEngine.Object.FindObjectsByType<MistEmitter>(FindObjectsSortMode.None)) Observe(emitter);
                    foreach (DistantFogEmitter emitter in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(FindObjectsSortMode.None)) Observe(emitter);
                    // Reapplies the recorded request, which the Prefix now swaps for the clear
                    // setup, so the change shows at once instead of at the next SetEnv.
                    RefreshNatural();
                }
                // Only entries this copy owns are removed, so another copy's lease survives.
                if (!enabled && OwnsLease) {
                    lease.Remove("owner");
                    lease.Remove("release");
                }
                Notify(enabled ? "Clear building view ON: sunny noon, mist hidden (only you)." : "Clear building view OFF: normal weather and time restored.");
            } catch (Exception error) {
                Stop();
                Warn(error);
            }
        }

        /// <summary>
        /// Caches one modified clone of the case-insensitive "Clear" preset per EnvMan. A different
        /// manager drops both cached setups. The clone gets zero fog in all four periods, no
        /// particle systems, no environment object and no rain clouds. Returns false when no preset
        /// has that name.
        /// </summary>
        private static bool PrepareClear(EnvMan env) {
            if (manager != env) {
                manager = env;
                clear = null;
                natural = null;
            }
            if (clear != null) return true;
            EnvSetup source = env.m_environments.Find(e => string.Equals(e.m_name, "Clear", StringComparison.OrdinalIgnoreCase));
            if (source == null) return false;
            clear = source.Clone();
            clear.m_fogDensityDay = clear.m_fogDensityNight = clear.m_fogDensityMorning = clear.m_fogDensityEvening = 0f;
            clear.m_psystems = null;
            clear.m_envObject = null;
            clear.m_rainCloudAlpha = 0f;
            return true;
        }

        /// <summary>
        /// Does nothing until SetEnv has been seen on the current EnvMan and the main camera,
        /// CameraEffects and AudioMan instances all exist.
        /// </summary>
        private static void RefreshNatural() {
            if (manager && manager == EnvMan.instance && natural != null && Utils.GetMainCamera() && CameraEffects.instance && AudioMan.instance) {
                ApplyEnvironment(manager, natural, naturalDay, naturalNight, naturalMorning, naturalEvening, 0f);
            }
        }

        /// <summary>
        /// Can be called repeatedly. It clears state, releases the lease if held, unhides mist and
        /// forgets tracked renderers. The natural environment is reapplied only if the view was on,
        /// and a failure there is logged rather than thrown.
        /// </summary>
        public static void Stop() {
            bool restoreEnvironment = enabled;
            enabled = false;
            cameraActive = false;
            captureUntil = 0f;
            input.Reset();
            if (OwnsLease) {
                lease.Remove("owner");
                lease.Remove("release");
            }
            RestoreMist();
            observed.Clear();
            mist.Clear();
            if (restoreEnvironment) {
                try { RefreshNatural(); } catch (Exception error) { Warn(error); }
            }
        }

        public static void Shutdown() {
            Stop();
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            owner = null;
            manager = null;
            natural = null;
            clear = null;
            buttonStyle = null;
            if (externalHarmony != null) externalHarmony.UnpatchSelf();
            externalHarmony = null;
            externalStop = null;
        }

        /// <summary>
        /// True while the chord is held or its 0.15 s tail lasts, and only while the camera is
        /// active, unblocked and focused.
        /// </summary>
        public static bool Capturing {
            get { return cameraActive && !blocked && Application.isFocused && (ChordHeld() || Time.unscaledTime < captureUntil); }
        }

        /// <summary>
        /// Moves a reset shortcut still set to plain F11 over to F7, because F11 is this toggle's
        /// default; a shortcut on another key or with modifiers is left alone.
        /// </summary>
        public static void MigrateReset(ConfigEntry<KeyboardShortcut> reset) {
            if (reset == null || reset.Value.MainKey != KeyCode.F11 || reset.Value.Modifiers.Any()) return;
            reset.Value = new KeyboardShortcut(KeyCode.F7);
        }

        /// <summary>
        /// Looks for another plugin with GUID "valheim.buildcamera" whose assembly has its own
        /// ClearBuildingView with Toggle and Stop. If found, that Toggle is prefixed so it stops
        /// this copy, and its Stop is kept for Toggle to call. If nothing matches, externalHarmony
        /// stays null and the lookup repeats on the next tick.
        /// </summary>
        private static void EnsureBuildCameraCompatibility() {
            if (externalHarmony != null || !owner) return;
            PluginInfo plugin;
            if (!Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out plugin) ||
                plugin.Instance == owner) return;
            Type type = plugin.Instance.GetType().Assembly.GetType("ValheimBuildCamera.ClearBuildingView");
            if (type == null || type == typeof(ClearBuildingView)) return;
            MethodInfo toggle = AccessTools.Method(type, "Toggle");
            externalStop = AccessTools.Method(type, "Stop");
            if (toggle == null || externalStop == null) return;
            externalHarmony = new Harmony(owner.Info.Metadata.GUID + ".clearview.compat");
            externalHarmony.Patch(toggle, prefix: new HarmonyMethod(typeof(ClearBuildingView), nameof(BeforeBuildCameraToggle)));
        }

        private static void BeforeBuildCameraToggle() {
            if (enabled) Stop();
        }

        /// <summary>
        /// Losing focus disarms the chord, ends the capture tail and unhides mist; gaining focus
        /// changes nothing.
        /// </summary>
        public static void FocusChanged(bool focused) {
            if (focused) return;
            input.Reset();
            captureUntil = 0f;
            RestoreMist();
        }

        /// <summary>
        /// GUI calls here need an OnGUI context.
        /// </summary>
        public static void Draw(bool active, bool menuBlocked) {
            if (!active || menuBlocked || !Application.isFocused || key == null) return;
            if (buttonStyle == null) {
                buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
                buttonStyle.normal.textColor = new Color(1f, 0.86f, 0.55f);
            }
            Matrix4x4 previous = GUI.matrix;
            try {
                // Scales layout from a 1080-pixel-high reference, with a floor of 0.65: 720 px
                // gives about 0.667, while 600 px gives 0.556, raised to 0.65. At 1920×1080 the
                // 440-wide button starts at x = (1920 − 440) / 2 = 740.
                float scale = Mathf.Max(0.65f, Screen.height / 1080f);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
                string shortcut = ZInput.IsGamepadActive() && controller.Value ? "LS click + Y" : key.Value.ToString();
                string text = "Clear building view: " + (enabled ? "ON" : "OFF") + "   [" + shortcut + "]";
                if (GUI.Button(new Rect((Screen.width / scale - 440f) * 0.5f, 76f, 440f, 34f), text, buttonStyle)) Toggle();
            } finally {
                // Restoring the matrix in finally keeps later GUI drawing unscaled even if Toggle
                // throws.
                GUI.matrix = previous;
            }
        }

        /// <summary>
        /// Works only while Active, and once per component. It collects every
        /// ParticleSystemRenderer beneath the component, plus the renderers of particle systems
        /// held in the emitters' private fields, which may lie outside that hierarchy.
        /// </summary>
        private static void Observe(Component component) {
            if (!Active || !component || !observed.Add(component)) return;
            foreach (ParticleSystemRenderer renderer in component.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
                mist.Add(renderer);
            }
            if (component is MistEmitter && LocalMistParticles != null) {
                AddParticles(LocalMistParticles.GetValue(component) as ParticleSystem);
            }
            if (component is DistantFogEmitter && DistantMistParticles != null) {
                ParticleSystem[] particles = DistantMistParticles.GetValue(component) as ParticleSystem[];
                if (particles != null) foreach (ParticleSystem particle in particles) AddParticles(particle);
            }
        }

        private static void AddParticles(ParticleSystem particles) {
            if (!particles) return;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            if (renderer) mist.Add(renderer);
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
        private static class VisualEnvironment {
            /// <summary>
            /// Records every request while the camera is active, so natural always holds what the
            /// game wants, and only then, if the view is on, swaps in the clear setup with day
            /// intensity 1 and the other three at 0. It steps aside when another copy holds the
            /// lease, so two copies never both rewrite the call.
            /// </summary>
            private static void Prefix(EnvMan __instance, ref EnvSetup env, ref float dayInt, ref float nightInt, ref float morningInt, ref float eveningInt) {
                if (!owner || !cameraActive) return;
                if (lease.ContainsKey("owner") && !OwnsLease) return;
                // Only clear is dropped here; natural is about to be overwritten anyway.
                if (manager != __instance) {
                    manager = __instance;
                    clear = null;
                }
                natural = env;
                naturalDay = dayInt;
                naturalNight = nightInt;
                naturalMorning = morningInt;
                naturalEvening = eveningInt;
                if (!Active || !PrepareClear(__instance)) return;
                env = clear;
                dayInt = 1f;
                nightInt = morningInt = eveningInt = 0f;
            }

            /// <summary>
            /// After the single load of m_smoothDayFraction, inserts a call to VisualFraction,
            /// which takes that value and returns it or 0.5. Throwing on any other count aborts the
            /// patch instead of altering an unexpected place.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                FieldInfo fraction = AccessTools.Field(typeof(EnvMan), nameof(EnvMan.m_smoothDayFraction));
                int count = 0;
                foreach (CodeInstruction instruction in instructions) {
                    yield return instruction;
                    if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, fraction)) {
                        count++;
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(ClearBuildingView), nameof(VisualFraction), new[] { typeof(float) }));
                    }
                }
                if (count != 1) throw new InvalidOperationException("Expected one visual sun-angle day fraction in EnvMan.SetEnv; found " + count);
            }
        }

        /// <summary>
        /// Returns 0.5, the middle of the day fraction, only while the view is active and a clear
        /// setup exists.
        /// </summary>
        public static float VisualFraction(float naturalFraction) { return Active && clear != null ? 0.5f : naturalFraction; }

        /// <summary>
        /// Update postfixes register mist sources as they run, including ones spawned after the
        /// view was turned on.
        /// </summary>
        [HarmonyPatch(typeof(ParticleMist), "Update")]
        private static class TrackMist { private static void Postfix(ParticleMist __instance) { Observe(__instance); } }
        [HarmonyPatch(typeof(MistEmitter), "Update")]
        private static class TrackLocalFog { private static void Postfix(MistEmitter __instance) { Observe(__instance); } }
        [HarmonyPatch(typeof(DistantFogEmitter), "Update")]
        private static class TrackDistantFog { private static void Postfix(DistantFogEmitter __instance) { Observe(__instance); } }

        /// <summary>
        /// Shared prefix for ZInput button queries. While the chord is held or its tail lasts, the
        /// listed joystick buttons read as not pressed and the original is skipped, so the chord
        /// does not also act in game. In every other case it returns true and the original runs.
        /// </summary>
        private static class CaptureChord {
            internal static bool Prefix(string name, ref bool __result) {
                if (!cameraActive || blocked || !Application.isFocused || !owner || !owner.isActiveAndEnabled || controller == null || !controller.Value) return true;
                if (name != "JoyLStick" && name != "JoyButtonY" && name != "JoyInventory" && name != "JoyCrouch" && name != "JoyRun") return true;
                if (!ChordHeld() && Time.unscaledTime >= captureUntil) return true;
                __result = false;
                return false;
            }
        }
        [HarmonyPatch(typeof(ZInput), "GetButton")]
        private static class CaptureHeld { private static bool Prefix(string name, ref bool __result) { return CaptureChord.Prefix(name, ref __result); } }
        [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
        private static class CaptureDown { private static bool Prefix(string name, ref bool __result) { return CaptureChord.Prefix(name, ref __result); } }
        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        private static class CaptureUp { private static bool Prefix(string name, ref bool __result) { return CaptureChord.Prefix(name, ref __result); } }

        /// <summary>
        /// Acts only for the main camera. It first undoes any earlier hide, then records each mist
        /// renderer's current flag and forces it off for this render only.
        /// </summary>
        private static void BeforeCamera(Camera camera) {
            if (!Active || camera != Utils.GetMainCamera()) return;
            RestoreMist();
            renderingCamera = camera;
            foreach (Renderer renderer in mist) {
                if (!renderer) continue;
                hidden[renderer] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Undoes the hide only for the camera that BeforeCamera handled.
        /// </summary>
        private static void AfterCamera(Camera camera) { if (camera == renderingCamera) RestoreMist(); }

        private static void RestoreMist() {
            // Renderers destroyed since they were hidden fail Unity's null check and are skipped.
            foreach (KeyValuePair<Renderer, bool> pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            hidden.Clear();
            renderingCamera = null;
        }

        private static void Notify(string message) { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message); }
        /// <summary>
        /// Logs only the first exception in the session.
        /// </summary>
        private static void Warn(Exception error) { if (!warned && owner) { warned = true; Debug.LogWarning("Free Build Cam clear view: " + error); } }
    }

    /// <summary>
    /// Turns a held chord into one toggle per press. It arms only after a frame with the chord up,
    /// so holding does not repeat and a chord already held when input becomes allowed does not
    /// fire. Chord frames up, down, down, up, down return false, true, false, false, true. A key
    /// press returns true directly.
    /// </summary>
    public sealed class ClearViewInput {
        private bool armed;

        public bool Step(bool allowed, bool keyDown, bool chord) {
            if (!allowed) {
                armed = false;
                return false;
            }
            bool chordPressed = chord && armed;
            armed = !chord;
            return keyDown || chordPressed;
        }

        public void Reset() {
            armed = false;
        }
    }
}
