/*
 * Job 1, the plug-in load: settings bound into the config file and the patches applied.
 */
using System.IO;
using Xunit;

namespace ChaosMoons.Tests
{
    public class PluginTests
    {
        [Fact]
        public void AwakeBindsTheConfigClampsEditedValuesAndAppliesThePatches()
        {
            string cfg = Host.Load("[General]", "EventChance = 5", "[Indicator]", "OnScreenCorner = Middle", "[Rewards]", "Tier3_Hostile_ScrapValueBonusPercent = 33");
            Assert.Contains("Chaos Moons 1.11.0 loaded.", Host.Out.ToString());
            Assert.Equal(1f, ChaosPlugin.EventChance.Value);
            Assert.Equal("TopRight", ChaosPlugin.OnScreenCorner.Value);
            Assert.Equal(33f, ChaosPlugin.RewardPercent[2].Value);
            string text = File.ReadAllText(cfg);
            Assert.Contains("MoonDifficultyBias = 1.1", text);
            Assert.Contains("Tier6_Merciless_ScrapValueBonusPercent = 60", text);
            // StartOfRound.Start ran through the patch, so the intercom handler is registered.
            Assert.Contains("[game] round started", Host.Out.ToString());
        }
    }
}
