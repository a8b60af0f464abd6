/*
 * Drives the host's chat through the patched AddChat. Ordinary players are rate-limited and
 * content-checked. The host's "/anticheat" commands are kept out of the chat lines and act on the
 * ban list, the whitelist and their files, or write reports to the log. A player's id 0 is the
 * host and id 1 is Crew, as set up by HostTest.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AntiCheatPlugin.Tests
{
    public class ChatTests : HostTest
    {
        /// <summary>
        /// Bans are stored as one friend code per line, ending in a semicolon, which the assertions
        /// below match.
        /// </summary>
        private static string[] BanFile() => File.ReadAllLines(Path.Combine(ConfigDir, "BannedPlayers.txt"));

        [Fact]
        public void ChatIsShownUntilOverTheLimitASecond()
        {
            Load();
            // The default ChatLimit is 3, so four messages in a row let the first three through.
            // The fourth is dropped, and its sender is kicked.
            for (int i = 0; i < 4; i++) Chat.AddChat(Crew, "hello " + i);

            Assert.Equal(new[] { "hello 0", "hello 1", "hello 2" }, Chat.ChatLines);
            Assert.True(Kicked(Crew));
        }

        [Theory]
        [InlineData("too long")]
        [InlineData("control chars")]
        [InlineData("33 repeated chars")]
        public void BadChatIsBlockedAndKicked(string kind)
        {
            Load();
            // The three bad cases are "ab" repeated 129 times (258 characters), text with the bell
            // control character U+0007, and 33 copies of the same letter.
            string text = kind == "too long" ? string.Concat(Enumerable.Repeat("ab", 129))
                : kind == "control chars" ? "hi\u0007there" : new string('a', 33);
            Chat.AddChat(Crew, text);

            Assert.Empty(Chat.ChatLines);
            Assert.True(Kicked(Crew));
        }

        [Fact]
        public void TheHostBansAFriendCode()
        {
            Load();
            // The host's command is taken by the plug-in and never reaches ChatLines.
            Chat.AddChat(Host, "/anticheat ban cheater#1234");

            Assert.Empty(Chat.ChatLines);
            Assert.Contains("cheater#1234;", BanFile());
        }

        [Theory]
        [InlineData(1, "cheater#1234")]
        [InlineData(0, "cheat#12")]
        public void BansFromAnotherPlayerOrOfAnInvalidFriendCodeAreRefused(byte sender, string target)
        {
            Load();
            // Sender 1 is Crew, who may not issue commands. The second case comes from the host
            // but names "cheat#12", which the test expects to be rejected as a friend code.
            Chat.AddChat(sender == 0 ? Host : Crew, "/anticheat ban " + target);

            Assert.Empty(Chat.ChatLines);
            Assert.Empty(ProtectionModule.BannedPlayers);
        }

        [Fact]
        public void BanMeBansTheHostsOwnFriendCode()
        {
            Load();
            // "me" stands for the sender's own friend code, taken from the host's ClientData.
            Chat.AddChat(Host, "/anticheat ban me");

            Assert.Contains("hostplayer#1000;", BanFile());
        }

        [Fact]
        public void UnbanRemovesTheBanFromTheFile()
        {
            Load();
            Chat.AddChat(Host, "/anticheat ban cheater#1234");
            // Unban removes the entry both from memory and from the file.
            Chat.AddChat(Host, "/anticheat unban cheater#1234");

            Assert.DoesNotContain("cheater#1234;", BanFile());
            Assert.Empty(ProtectionModule.BannedPlayers);
        }

        [Fact]
        public void WhitelistAddAndRemoveGoThroughTheFile()
        {
            Load();
            Chat.AddChat(Host, "/anticheat whitelist add friend#1234");
            Assert.Equal(new[] { "friend#1234" }, File.ReadAllLines(Path.Combine(ConfigDir, "WhitelistedPlayers.txt")));

            Chat.AddChat(Host, "/anticheat whitelist rm friend#1234");
            Assert.Empty(File.ReadAllLines(Path.Combine(ConfigDir, "WhitelistedPlayers.txt")));
        }

        [Fact]
        public void SaveWritesAndLoadReadsTheLists()
        {
            // With PersistBansToFile false, a ban is kept only in memory until "save" writes the
            // file.
            WriteConfigFile("AntiCheatConfig.json", "{\"PersistBansToFile\":false}");
            Load();
            Chat.AddChat(Host, "/anticheat ban cheater#1234");
            Assert.DoesNotContain("cheater#1234;", BanFile());

            Chat.AddChat(Host, "/anticheat save");
            Assert.Contains("cheater#1234;", BanFile());

            // "load" replaces the in-memory list with what the file holds. The trailing semicolon
            // is not part of the stored entry.
            WriteConfigFile("BannedPlayers.txt", "outsider#5678;\n");
            Chat.AddChat(Host, "/anticheat load");
            Assert.Equal(new[] { "outsider#5678" }, ProtectionModule.BannedPlayers);
        }

        [Theory]
        [InlineData("/anticheat list", "Banned players: ")]
        [InlineData("/anticheat whitelist list", "Whitelisted players: ")]
        [InlineData("/anticheat config", "Config: RpcLimit=5, RpcInterval(s)=2, MaxViolations=3")]
        [InlineData("/anticheat frobnicate", "Unknown anticheat command: frobnicate (by 0)")]
        public void ReportingCommandsWriteToTheLog(string command, string logged)
        {
            Load();
            Chat.AddChat(Host, command);

            Assert.Empty(Chat.ChatLines);
            AssertLogged(logged);
        }
    }
}
