// Stand-in for the standalone build camera mod (GUID valheim.buildcamera): only the members the plug-in looks up by
// reflection (_active, StartCamera, StopCamera, and ValheimBuildCamera.ClearBuildingView's Toggle and Stop). F8
// starts and stops its camera, F9 toggles its clear building view; the camera is only a flag here, and the clear
// view a setting that it keeps between camera sessions. Each logs what it does. Not the mod.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ValheimBuildCamera
{
    [BepInPlugin("valheim.buildcamera", "Build Camera (stand-in)", "1.0.0")]
    public class BuildCameraPlugin : BaseUnityPlugin
    {
        internal static BuildCameraPlugin Instance;
        private bool _active;

        internal static bool Active { get { return Instance && Instance._active; } }

        private void Awake() { Instance = this; }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F8))
            {
                if (_active) StopCamera("F8", true);
                else StartCamera(Player.m_localPlayer);
            }
            if (Input.GetKeyDown(KeyCode.F9)) ClearBuildingView.Toggle();
        }

        private void OnDestroy()
        {
            StopCamera("unloaded", false);
            ClearBuildingView.Stop();
            if (Instance == this) Instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartCamera(Player player)
        {
            if (_active || !player) return false;
            _active = true;
            Logger.LogInfo("[buildcamera] ON");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCamera(string reason, bool showMessage)
        {
            if (!_active) return;
            _active = false;
            Logger.LogInfo("[buildcamera] OFF: " + reason);
            if (showMessage && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Build camera OFF");
        }

        internal static void Log(string text) { if (Instance) Instance.Logger.LogInfo(text); }
    }

    public static class ClearBuildingView
    {
        private static bool _on;

        /// <summary>Turns the clear view on (only while the build camera is active) or off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Toggle()
        {
            if (!_on && !BuildCameraPlugin.Active) { BuildCameraPlugin.Log("[buildcamera.clearview] needs the build camera"); return; }
            _on = !_on;
            BuildCameraPlugin.Log("[buildcamera.clearview] " + (_on ? "ON" : "OFF"));
        }

        public static void Stop()
        {
            if (!_on) return;
            _on = false;
            BuildCameraPlugin.Log("[buildcamera.clearview] OFF: stopped");
        }
    }
}
