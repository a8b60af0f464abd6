/*
 * Checks loading and configuration: the files Load creates, how values from AntiCheatConfig.json
 * are applied or fall back to defaults, where log lines go, and that nothing is checked when this
 * side is not the host.
 */
using System;
using System.IO;
using System.Text.Json;
using Hazel;
using Xunit;

namespace AntiCheatPlugin.Tests
{
    public class PluginTests : HostTest
    {
        [Fact]
        public void LoadWritesTheFilesAndPatchesTheGame()
        {
            Load();

            // Load writes all five config files when the folder is empty and creates the log
            // folder.
            foreach (var file in new[] { "AntiCheatConfig.json", "AntiCheatConfig.README.txt", "BannedPlayers.txt", "WhitelistedPlayers.txt", "BannedNames.txt" })
                Assert.True(File.Exists(Path.Combine(ConfigDir, file)), file);
            Assert.True(Directory.Exists(Path.GetDirectoryName(LogFile)));

            // The empty message is dropped and the one-byte message is handled.
            AmongUsClient.Instance.HandleMessage(NoData(), SendOption.Reliable);
            AmongUsClient.Instance.HandleMessage(new MessageReader(new byte[] { 1 }), SendOption.Reliable);
            Assert.Single(AmongUsClient.Instance.HandledMessages);
        }

        [Fact]
        public void ConfigValuesAreApplied()
        {
            WriteConfigFile("AntiCheatConfig.json", "{\"RpcLimit\":2,\"ChatLimit\":1,\"MaxViolations\":1,\"KillCooldown\":5,\"HeartbeatTimeoutSeconds\":10,\"EnableKillCheck\":false,\"NeutralMods\":[\"SomeMod\"]}");
            Load();

            // HeartbeatTimeoutSeconds 10 becomes a TimeSpan of 10 seconds.
            Assert.Equal((2, 1, 1, 5f, 10.0, false), (ProtectionModule.RpcLimit, ProtectionModule.ChatLimit, ProtectionModule.MaxViolations,
                ProtectionModule.KillCooldown, ProtectionModule.HeartbeatTimeout.TotalSeconds, ProtectionModule.EnableKillCheck));
            Assert.Equal(new[] { "SomeMod" }, ProtectionModule.NeutralMods);
        }

        [Theory]
        [InlineData("")]
        [InlineData("{ not json")]
        [InlineData("{\"RpcLimit\":0,\"ChatLimit\":-1}")]
        public void AnEmptyInvalidOrNonPositiveConfigFallsBackToDefaults(string json)
        {
            WriteConfigFile("AntiCheatConfig.json", json);
            // These are set to 99 first, so passing shows Load reset them and did not just keep
            // old static values.
            ProtectionModule.RpcLimit = ProtectionModule.ChatLimit = 99;
            Load();

            Assert.Equal((5, 3), (ProtectionModule.RpcLimit, ProtectionModule.ChatLimit));
            // Parse throws on invalid JSON. Passing shows the file left by Load is valid JSON,
            // even where the test wrote an empty or broken one.
            JsonDocument.Parse(ConfigFile("AntiCheatConfig.json"));
        }

        [Fact]
        public void ChecksAreLoggedToTheFileAndTheBepInExLog()
        {
            Load();
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try { Crew.HandleRpc(6, SetName("<b>Crew</b>")); }
            finally { Console.SetOut(stdout); }

            // The log source is named after the BepInPlugin name, padded to the seven-character
            // level width.
            Assert.Contains("[Info   :AmongUsAntiCheat] ", console.ToString());
            // The violation line shows no IP ("unknown") and no mod ("none") for this client.
            Assert.Contains("Violation client=1 FriendCode=crewmate#2000 IP=unknown Mod=none reason=Invalid name chars count=1", console.ToString());
            AssertLogged("Violation client=1 FriendCode=crewmate#2000 IP=unknown Mod=none reason=Invalid name chars count=1");
            AssertLogged("Kicked client 1 FriendCode=crewmate#2000");
        }

        [Fact]
        public void AsAClientThePluginLetsEverythingThrough()
        {
            Load();
            // Host status is turned off after Load, so the patches are in place but should pass
            // everything through.
            AmongUsClient.Instance.AmHost = false;

            AmongUsClient.Instance.HandleMessage(NoData(), SendOption.Reliable);
            for (int i = 0; i < 10; i++) Crew.HandleRpc(6, SetName("Crew" + i));
            // 300 characters would be refused on the host, but here the text is shown.
            Chat.AddChat(Crew, new string('a', 300));

            Assert.Single(AmongUsClient.Instance.HandledMessages);
            Assert.Equal("Crew9", Crew.Data.PlayerName);
            Assert.Single(Chat.ChatLines);
            Assert.False(Kicked(Crew));
        }
    }
}
