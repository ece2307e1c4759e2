using System.IO;
using HarmonyLib;

namespace ElveZa.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadWritesEverySettingAndInstallsThePatches()
        {
            using Session session = new Session();

            string cfg = File.ReadAllText(session.CfgPath);
            foreach (string key in new[] { "Lock Configuration", "Enabled", "Title Rewards", "Show Titles Above Players", "Show Own Nameplate", "Own Nameplate Vertical Offset", "Use Title Colors", "Verbose Logging", "Write Achievement Dump On Initialize" })
            {
                Assert.Contains("\n" + key + " = ", cfg);
            }

            Assert.True(Directory.Exists(session.ModFolder));
            Assert.Contains("Loaded 53 vanilla-achievement title reward(s)", session.Log);
            Assert.Contains("ElveZa 0.1.0 initialized.", session.Log);
            Assert.Contains("brivovel.beldevio.ElveZa", Harmony.GetPatchInfo(typeof(Player).GetMethod("GetHoverName")).Owners);
        }
    }
}
