using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AntiCheatPlugin;
using BepInEx;
using HarmonyLib;
using Hazel;
using InnerNet;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AntiCheatPlugin.Tests
{
    /// <summary>
    /// A lobby on the stand-in host: the host, a crewmate and an impostor, each ClientData.Id equal to its PlayerId.
    /// The plug-in's state is static, so every test starts from fresh files, clients and patches.
    /// </summary>
    public abstract class HostTest
    {
        /// <summary>
        /// The unique folder per process keeps these files apart from other runs. It is static, so
        /// every test in the run shares it.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "anticheat-tests-" + Guid.NewGuid().ToString("N"));
        protected static readonly string ConfigDir = Path.Combine(Root, "BepInEx", "config");
        protected static readonly string LogFile = Path.Combine(Root, "BepInEx", "logs", "AntiCheatLogs.txt");

        /// <summary>
        /// This runs before any test calls Load. The plug-in's config and log paths under BepInEx/
        /// therefore land inside Root rather than the program folder.
        /// </summary>
        static HostTest() { Paths.GameRootPath = Root; }

        protected readonly PlayerControl Host, Crew, Impostor;
        protected readonly HudManager Hud = new HudManager();
        protected readonly ChatController Chat = new ChatController();

        protected HostTest()
        {
            // A new client instance starts this test with an empty allClients and HandledMessages.
            AmongUsClient.Instance = new AmongUsClient { AmHost = true, GameState = InnerNetClient.GameStates.Started };
            PlayerControl.AllPlayerControls.Clear();
            Host = AddPlayer(0, "Host", "hostplayer#1000", 0f);
            Crew = AddPlayer(1, "Crew", "crewmate#2000", 1f);
            Impostor = AddPlayer(2, "Imp", "impostor#3000", 1.5f);
            Impostor.Data.IsImpostor = true;
            PlayerControl.LocalPlayer = Host;
            // Clients is the plug-in's static per-client state. Without this reset, rate counts
            // and heartbeat times from one test would carry into the next.
            ProtectionModule.Clients.Clear();
            // Removing the folder makes Load write its default files. A test that needs a
            // particular file writes it after this constructor and before Load.
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            // Deleting the log means AssertLogged only finds lines written during this test.
            if (File.Exists(LogFile)) File.Delete(LogFile);
        }

        protected static PlayerControl AddPlayer(byte id, string name, string friendCode, float x)
        {
            // The ClientData Id equals the PlayerId, which Kicked and the plug-in's lookups by
            // player rely on.
            AmongUsClient.Instance.allClients.Add(new ClientData { Id = id, PlayerName = name, FriendCode = friendCode });
            var player = new PlayerControl { PlayerId = id, name = name };
            player.Data.PlayerName = name;
            player.transform.position = new Vector3(x, 0f, 0f);
            PlayerControl.AllPlayerControls.Add(player);
            return player;
        }

        /// <summary>What BepInEx does at game start; earlier patches are taken off as a restart would.</summary>
        protected static void Load()
        {
            // Harmony removes every patch made under the plug-in's id. Otherwise each Load would
            // stack another copy of the patches on the same methods.
            new Harmony(AntiCheatPlugin.PluginGuid).UnpatchAll(AntiCheatPlugin.PluginGuid);
            new AntiCheatPlugin().Load();
        }

        protected static void WriteConfigFile(string name, string text)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, name), text);
        }

        protected static string ConfigFile(string name) => File.ReadAllText(Path.Combine(ConfigDir, name));

        protected static bool Kicked(PlayerControl player) => AmongUsClient.Instance.FindClientById(player.PlayerId) == null;

        protected static MessageReader NoData() => new MessageReader(new byte[0]);

        protected static MessageReader SetName(string name)
        {
            byte[] text = Encoding.UTF8.GetBytes(name);
            // The single length byte is a valid packed int only for UTF-8 lengths under 128, which
            // all the names the tests use are.
            return new MessageReader(new[] { (byte)text.Length }.Concat(text).ToArray());
        }

        /// <summary>Log lines are written asynchronously: waits until one holds the text.</summary>
        protected static void AssertLogged(string text)
        {
            // This makes up to 100 tries 50 ms apart, about five seconds, before failing.
            for (int i = 0; i < 100; i++)
            {
                // Reading can fail while the log writer holds the file. That attempt is skipped
                // and retried.
                try { if (File.Exists(LogFile) && File.ReadAllText(LogFile).Contains(text)) return; }
                catch (IOException) { }
                Thread.Sleep(50);
            }
            Assert.Fail($"Not logged: {text}");
        }
    }
}
