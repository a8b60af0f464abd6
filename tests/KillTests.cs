/*
 * Plays CheckMurder through the plug-in's kill check. A valid kill by the impostor standing at
 * x=1.5 on Crew at x=1 goes through. Each broken rule blocks the kill and kicks the killer.
 */
using InnerNet;
using UnityEngine;
using Xunit;

namespace AntiCheatPlugin.Tests
{
    public class KillTests : HostTest
    {
        [Fact]
        public void AnImpostorBesideACrewmateKills()
        {
            Load();
            // The two players are 0.5 apart, the game is started, and no earlier kill has started
            // a cooldown.
            Impostor.CheckMurder(Crew);

            Assert.True(Crew.Data.IsDead);
            Assert.False(Kicked(Impostor));
        }

        [Theory]
        [InlineData("self-kill")]
        [InlineData("game not started")]
        [InlineData("cooldown")]
        [InlineData("distance")]
        [InlineData("crewmate killer")]
        [InlineData("dead target")]
        public void InvalidKillsAreBlockedAndKicked(string kind)
        {
            Load();
            PlayerControl killer = Impostor, target = Crew;
            switch (kind)
            {
                case "self-kill": target = Impostor; break;
                case "game not started": AmongUsClient.Instance.GameState = InnerNetClient.GameStates.Joined; break;
                // An earlier kill on the host makes the next kill fall within the cooldown.
                case "cooldown": Impostor.CheckMurder(Host); break;
                // Crew now stands at x=4, 2.5 from the impostor.
                case "distance": Crew.transform.position = new Vector3(4f, 0f, 0f); break;
                // The host is not an impostor.
                case "crewmate killer": killer = Host; break;
                case "dead target": Crew.Data.IsDead = true; break;
            }
            killer.CheckMurder(target);

            Assert.True(Kicked(killer));
            // The target stays alive in every case except "dead target", where it was already
            // marked dead before the attempt.
            Assert.Equal(kind == "dead target", target.Data.IsDead);
        }
    }
}
