using System.IO;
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

            foreach (var file in new[] { "AntiCheatConfig.json", "AntiCheatConfig.README.txt", "BannedPlayers.txt", "WhitelistedPlayers.txt", "BannedNames.txt" })
                Assert.True(File.Exists(Path.Combine(ConfigDir, file)), file);
            Assert.True(Directory.Exists(Path.GetDirectoryName(LogFile)));

            AmongUsClient.Instance.HandleMessage(new MessageReader(new byte[0]), SendOption.Reliable);
            AmongUsClient.Instance.HandleMessage(new MessageReader(new byte[] { 1 }), SendOption.Reliable);
            Assert.Single(AmongUsClient.Instance.HandledMessages);
        }
    }
}
