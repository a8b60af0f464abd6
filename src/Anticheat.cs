using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Hazel;
using InnerNet;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using UnityEngine;

namespace AntiCheatPlugin
{
    /// <summary>
    /// Main plugin class. Handles plugin loading, Harmony patching, and anticheat initialization.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("Among Us.exe")]
    public class AntiCheatPlugin : BasePlugin
    {
        public const string PluginGuid = "com.example.amongus.anticheat";
        public const string PluginName = "AmongUsAntiCheat";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// The Harmony instance uses PluginGuid as its id, so these patches are identified by it.
        /// </summary>
        public Harmony Harmony { get; } = new Harmony(PluginGuid);

        /// <summary>
        /// Called when the plugin is loaded. Initializes protections and applies Harmony patches.
        /// </summary>
        public override void Load()
        {
            Log.LogInfo("AntiCheatPlugin loaded.");
            ProtectionModule.Initialize(Log);
            SafeMessageReader.Initialize(Log);
            // PatchAll runs after both modules get the logger, so they are set up before any
            // Harmony patch in this assembly takes effect.
            Harmony.PatchAll();
        }
    }
}
