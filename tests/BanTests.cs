/*
 * Checks banning: a player who keeps breaking the RPC limit is written to BannedPlayers.txt, and a
 * friend code that is already in that file at load time has its RPCs and chat dropped and is
 * kicked.
 */
using System.IO;
using InnerNet;
using Xunit;

namespace AntiCheatPlugin.Tests
{
    public class BanTests : HostTest
    {
        [Fact]
        public void MaxViolationsTurnsAKickIntoABanWrittenToTheFile()
        {
            Load();
            // The defaults are RpcLimit 5 and MaxViolations 3, as the config report in ChatTests
            // shows. The test expects calls six and seven to count as violations without a ban
            // yet.
            for (int i = 0; i < 7; i++) Crew.HandleRpc(0, NoData());
            Assert.Empty(ProtectionModule.BannedPlayers);

            // The eighth RPC is the third violation, so the kick becomes a ban and is written to
            // the file. Entries end in a semicolon.
            Crew.HandleRpc(0, NoData());
            Assert.Contains("crewmate#2000;", File.ReadAllLines(Path.Combine(ConfigDir, "BannedPlayers.txt")));
        }

        [Fact]
        public void BansAreReadAtLoadAndABannedPlayersRpcAndChatAreDropped()
        {
            WriteConfigFile("BannedPlayers.txt", "crewmate#2000;\n");
            Load();

            // The rename is dropped, so the name stays Crew.
            Crew.HandleRpc(6, SetName("Renamed"));
            Assert.Equal("Crew", Crew.Data.PlayerName);
            Assert.True(Kicked(Crew));

            // Client 1 is added back because the rejected RPC removed it. The chat check needs a
            // client with the banned friend code to match and kick.
            AmongUsClient.Instance.allClients.Add(new ClientData { Id = 1, FriendCode = "crewmate#2000" });
            Chat.AddChat(Crew, "let me back in");
            Assert.Empty(Chat.ChatLines);
            Assert.True(Kicked(Crew));
        }
    }
}
