/*
 * Checks the network-side protections. Whole messages over the size limit are dropped. Players'
 * RPCs are rate-limited, with exemptions for the whitelist and for neutral mods. Names set by RPC
 * are checked. Silent clients are caught on HUD updates. Room freeze is checked against the player
 * count.
 */
using System.Linq;
using Hazel;
using Xunit;

namespace AntiCheatPlugin.Tests
{
    public class NetworkTests : HostTest
    {
        [Fact]
        public void MessagesOverTheSizeLimitAreDropped()
        {
            Load();
            // The 4097-byte message is dropped and the 4096-byte one passes, so the limit is 4096
            // bytes inclusive.
            AmongUsClient.Instance.HandleMessage(new MessageReader(new byte[4097]), SendOption.Reliable);
            AmongUsClient.Instance.HandleMessage(new MessageReader(new byte[4096]), SendOption.Reliable);

            Assert.Equal(4096, Assert.Single(AmongUsClient.Instance.HandledMessages).Length);
        }

        [Fact]
        public void AnRpcFloodIsDroppedAndKicked()
        {
            // The display name alone does not mark a neutral mod. The same text as a ProductUserId
            // does, as the next test shows.
            AmongUsClient.Instance.FindClientById(1).PlayerName = "AmongUsUnlocker"; // a display name, not a mod
            Load();
            // With RpcLimit 5, the first five renames land and the sixth is dropped, leaving
            // "Crew5", and Crew is kicked.
            for (int i = 1; i <= 6; i++) Crew.HandleRpc(6, SetName("Crew" + i));

            Assert.Equal("Crew5", Crew.Data.PlayerName);
            Assert.True(Kicked(Crew));
        }

        [Theory]
        [InlineData("whitelisted")]
        [InlineData("neutral mod")]
        public void WhitelistedAndNeutralModPlayersPassTheRpcLimit(string who)
        {
            if (who == "whitelisted") WriteConfigFile("WhitelistedPlayers.txt", "crewmate#2000");
            else AmongUsClient.Instance.FindClientById(1).ProductUserId = "AmongUsUnlocker";
            Load();
            // Ten renames in a row pass, twice the limit, with no kick.
            for (int i = 1; i <= 10; i++) Crew.HandleRpc(6, SetName("Crew" + i));

            Assert.Equal("Crew10", Crew.Data.PlayerName);
            Assert.False(Kicked(Crew));
        }

        [Fact]
        public void AnInvalidNameSetByRpcIsKicked()
        {
            Load();
            Crew.HandleRpc(6, SetName("Alice"));
            Assert.False(Kicked(Crew));

            Crew.HandleRpc(6, SetName("<b>Alice</b>"));
            Assert.True(Kicked(Crew));
        }

        [Theory]
        [InlineData("ThisNameIsTooLong", "Name too long")]
        [InlineData("Bad\tname", "Name contains control chars")]
        [InlineData("Bad\u200Bname", "Name contains zero-width/format chars")]
        [InlineData("Cheater", "Banned name")]
        public void NameRulesKick(string name, string reason)
        {
            // "Cheater" is listed as a banned name, so the last case is refused.
            WriteConfigFile("BannedNames.txt", "Cheater\n");
            Load();
            Crew.HandleRpc(6, SetName(name));

            Assert.True(Kicked(Crew));
            // count=1 shows this was the player's first violation.
            AssertLogged($"reason={reason} count=1");
        }

        [Fact]
        public void SilentClientsAreKickedOnceAndLongGoneOnesDropped()
        {
            WriteConfigFile("WhitelistedPlayers.txt", "impostor#3000");
            Load();
            // One RPC from each player creates an entry in Clients for ids 0, 1 and 2.
            foreach (var player in new[] { Host, Crew, Impostor }) player.HandleRpc(0, NoData());
            long now = ProtectionModule.CurrentMs();
            // Crew has been silent for 31 seconds and the whitelisted Impostor for 61.
            ProtectionModule.Clients[1].LastSeenMs = now - 31_000;
            ProtectionModule.Clients[2].LastSeenMs = now - 61_000;

            // Three frames check that repeated updates do not turn the kick into a ban. The test
            // expects Crew kicked and Impostor left connected, with only the host still tracked in
            // Clients.
            for (int frame = 0; frame < 3; frame++) Hud.Update();

            Assert.Equal((false, true, false), (Kicked(Host), Kicked(Crew), Kicked(Impostor)));
            Assert.Empty(ProtectionModule.BannedPlayers);
            Assert.Equal(new[] { 0 }, new[] { 0, 1, 2 }.Where(ProtectionModule.Clients.ContainsKey));
        }

        [Fact]
        public void RoomFreezeOutsideThePlayerCountIsKicked()
        {
            Load();
            // The test expects a freeze with a count of 10 to be accepted. A count of 16 is
            // refused and kicks client 1.
            Assert.True(ProtectionModule.CheckRoomFreeze(1, 10));
            Assert.False(Kicked(Crew));

            Assert.False(ProtectionModule.CheckRoomFreeze(1, 16));
            Assert.True(Kicked(Crew));
        }
    }
}
