/*
 * Sets up the mod when BepInEx loads it. It keeps the logger and settings in statics that the
 * other classes read, applies the Harmony patches, and builds a hidden host object that carries
 * the window and survives scene loads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace RoomHop
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.roomhop";
        public const string PluginName = "Room Hop";
        public const string PluginVersion = "0.1.0";

        internal static ManualLogSource Log;
        internal static Settings Settings;
        private GameObject _host;

        private void Awake()
        {
            Log = Logger;
            Settings = new Settings(Config);

            // Log and Settings are set before patching, since patched methods such as the
            // lobby-answer prefixes write to Plugin.Log.
            new Harmony(PluginGuid).PatchAll();

            // A bunny icon on the row of mod icons at the bottom-right.
            PeldaDex.Shared.IconBar.Patch();

            _host = new GameObject("RoomHop");
            // Hidden, unsaved and kept across scene loads, the host and its HopWindow last as long
            // as the plugin; OnDestroy removes them.
            _host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_host);
            _host.AddComponent<HopWindow>();
            ShellCommands.Register();

            // KeyCode.None means no key is bound, so the message then points only to the icon.
            var key = Settings.WindowKey.Value == KeyCode.None
                ? "" : " (or press " + Settings.WindowKey.Value + ")";
            Log.LogInfo(PluginName + " " + PluginVersion +
                        " loaded. Click the bunny icon" + key + " in a session.");
        }

        private void OnDestroy()
        {
            if (_host != null) Destroy(_host);
        }
    }
}
