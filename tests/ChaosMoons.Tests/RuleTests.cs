/*
 * The rules the jobs rest on: the tier roll, player scaling, the Jester gate and companion cap,
 * Spawner's distance choice, the scrap bonus floor, the Midas level lookup, the bounty board's
 * error replies and payout, and the intercom's clip pick and guest handler.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ChaosMoons.Tests
{
    /// <summary>A fake of the other plug-in that LguCompat looks for, with its Midas Touch upgrade.</summary>
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "Fake upgrades", "1.0.0")]
    public class FakeUpgradesPlugin : BaseUnityPlugin { }
    /// <summary>
    /// MidasLevelComesFromTheOverrideElseFromTheOtherPlugin expects LguCompat to report this
    /// private field's value, 4, once the fake plug-in is registered.
    /// </summary>
    public class MidasTouchUpgrade : MonoBehaviour { private int upgradeLevel = 4; }

    /// <summary>Always answers the same NextDouble.</summary>
    class FixedRandom : System.Random
    {
        private readonly double _value;
        public FixedRandom(double value) { _value = value; }
        /// <summary>
        /// Only NextDouble is overridden; the other Random methods keep their base behaviour.
        /// </summary>
        public override double NextDouble() { return _value; }
    }

    public class RuleTests
    {
        /// <summary>
        /// RollTier is called directly, without landing, 200 times so that Assert.All checks a
        /// spread of outcomes.
        /// </summary>
        static int[] Rolls(string moon, string risk, int n = 200)
        {
            var level = StandInGame.Moon(moon, risk);
            return Enumerable.Range(0, n).Select(_ => ChaosDirector.RollTier(level)).ToArray();
        }

        [Fact]
        public void TierRollFollowsEventChanceNormalDayAndMercilessMoons()
        {
            Host.Load("[General]", "EventChance = 0");
            // With EventChance at 0 even an S-rated Titan never gets an event.
            Assert.All(Rolls("Titan", "S"), t => Assert.Equal(0, t));

            ChaosPlugin.EventChance.Value = 1f;
            ChaosPlugin.NormalDayChance.Value = 1f;
            // With NormalDayChance at 1 the test expects D-rated Vow to stay normal, while C-rated
            // Vow always rolls tier 1 to 5.
            Assert.All(Rolls("Vow", "D"), t => Assert.Equal(0, t));
            Assert.All(Rolls("Vow", "C"), t => Assert.InRange(t, 1, 5));

            ChaosPlugin.MercilessChanceHigh.Value = 1f;
            ChaosPlugin.MercilessChanceTop.Value = 1f;
            // Even with both Merciless chances at 1, an A-rated moon stays at tiers 1 to 5; Dine
            // at S+ and Artifice at B get tier 6.
            Assert.All(Rolls("Rend", "A"), t => Assert.InRange(t, 1, 5));
            Assert.All(Rolls("Dine", "S+"), t => Assert.Equal(6, t));
            Assert.All(Rolls("Artifice", "B"), t => Assert.Equal(6, t));
        }

        [Fact]
        public void QuotaRampLowersHighTiersEarlyAndBiasTiltsByRating()
        {
            // A bias of 0 keeps the argument from tilting the weights, so only quota progress
            // changes them.
            Host.Load("[General]", "MoonDifficultyBias = 0");
            float[] early = ChaosDirector.TierWeights(3);
            TimeOfDay.Instance.timesFulfilledQuota = 3;
            float[] half = ChaosDirector.TierWeights(3);
            TimeOfDay.Instance.timesFulfilledQuota = 6;
            float[] full = ChaosDirector.TierWeights(3);
            Assert.Equal(full[1], early[1]);
            // The tier 3 ratio squared is 0.7, so its weight starts near 0.837 of full. Tier 5
            // starts at 0.7 of full, and tier 4 is at 0.85 after 3 of 6 quotas; tier 2 is
            // unchanged.
            Assert.Equal(0.7f, (early[2] / full[2]) * (early[2] / full[2]), 3);
            Assert.Equal(0.7f, early[4] / full[4], 3);
            Assert.Equal(0.85f, half[3] / full[3], 3);

            // With no bias, arguments 0 and 7 give identical weights.
            Assert.Equal(ChaosDirector.TierWeights(0), ChaosDirector.TierWeights(7));
            ChaosPlugin.MoonBias.Value = 1.1f;
            // At a bias of 1.1, argument 0 favours tier 1 over tier 5 more than the unbiased
            // weights do, and argument 7 favours tier 5 more.
            float[] safe = ChaosDirector.TierWeights(0), deadly = ChaosDirector.TierWeights(7);
            Assert.True(safe[0] / safe[4] > full[0] / full[4]);
            Assert.True(deadly[4] / deadly[0] > full[4] / full[0]);
        }

        [Fact]
        public void OutsideEventsAreLeftOutWhenTurnedOff()
        {
            Host.Load("[General]", "NormalDayChance = 0", "AllowOutsideEvents = false");
            var level = StandInGame.Moon("Vow", "C");
            for (int i = 0; i < 100; i++)
            {
                // OnLevelLoaded is called 100 times directly, and no chosen event may use the
                // outside.
                ChaosDirector.OnLevelLoaded(level);
                Assert.False(ChaosDirector.ActiveEvent.UsesOutside);
            }
        }

        [Fact]
        public void PlayerScaleIsClampedAndOffWhenDisabled()
        {
            Host.Load("[PlayerScaling]", "ScalePerPlayer = 0.4");
            StandInGame.SetPlayers(1);
            // With 0.4 per player, one player gives 0.6, and eight players are held to 1.5.
            Assert.Equal(0.6f, ChaosDirector.PlayerScale(), 3);
            StandInGame.SetPlayers(8);
            Assert.Equal(1.5f, ChaosDirector.PlayerScale(), 3);
            ChaosPlugin.PlayerScalingEnabled.Value = false;
            Assert.Equal(1f, ChaosDirector.PlayerScale());
        }

        /// <summary>
        /// Lands on Titan, overrides the rolled tier, and then runs the named event alone on
        /// ChaosRunner for 600 units. It returns only what the event printed, since the landing
        /// output is cleared first.
        /// </summary>
        static string RunEvent(string name, int tier)
        {
            Host.Land("Titan", "S++");
            ChaosDirector.ActiveTier = tier;
            Host.Said();
            ChaosRunner.Get().StartCoroutine(Events.RunEvent(Events.All.First(e => e.Name == name)));
            Simulation.Advance(600);
            return Host.Said();
        }

        [Fact]
        public void JesterWaitsForEnoughSpawnsOnHighTiers()
        {
            // ExtraMobChance at 0 removes companions, so the printed spawns are the event's own.
            Host.Load("[General]", "EventChance = 0", "[Difficulty]", "ExtraMobChance = 0", "[Jester]", "NoJesterFirstSpawns = 10");
            string gated = RunEvent("The Gauntlet", 5);
            Assert.DoesNotContain("[spawn] Jester", gated);
            // Splitting on the tag and subtracting one counts occurrences: exactly two Thumpers.
            Assert.Equal(2, gated.Split("[spawn] Thumper").Length - 1);
            // Lowering the gate to 3 spawns lets the Jester appear.
            ChaosPlugin.JesterFreeSpawns.Value = 3;
            Assert.Contains("[spawn] Jester", RunEvent("The Gauntlet", 5));
        }

        [Fact]
        public void CompanionsAreCappedPerEvent()
        {
            // Event rolling is off, so MobsSpawned counts only Apex Hunt's spawns.
            Host.Load("[General]", "EventChance = 0", "[Difficulty]", "ExtraMobChance = 1", "NightmareDarkStartChance = 0");
            RunEvent("Apex Hunt", 5);
            // Six spawns, each with a companion, but at most four companions at scale 1.
            Assert.Equal(10, ChaosDirector.MobsSpawned);
        }

        [Fact]
        public void SpawnerPrefersFarVentsAndFallsBackToTheFarthest()
        {
            Host.Load("[General]", "EventChance = 0", "[Fairness]", "MinSpawnDistance = 20");
            Host.Land("Vow", "C");
            StandInGame.SetPlayers(1);
            var vents = RoundManager.Instance.allEnemyVents;
            // With the single player, MinSpawnDistance 20 leaves only the vents at 25 and 28
            // eligible, and the pick must be one of them every time.
            float[] distances = { 10, 25, 28, 12, 5, 8, 3, 14 };
            for (int i = 0; i < vents.Length; i++) vents[i].floorNode.position = new Vector3(distances[i], 0.5f, 0f);
            for (int i = 0; i < 30; i++)
                Assert.Contains(Spawner.SpawnInside("crawler|thumper").position.x, new[] { 25f, 28f });
            ChaosPlugin.MinSpawnDistance.Value = 30f;
            // At 30 no vent qualifies, and the farthest, 28, is used.
            Assert.Equal(28f, Spawner.SpawnInside("crawler|thumper").position.x);
            // An unknown enemy name yields null.
            Assert.Null(Spawner.SpawnInside("no such enemy"));

            // Every outside node is moved to one point; the spawn must succeed and be marked
            // isOutside.
            foreach (var node in RoundManager.Instance.outsideAINodes) node.transform.position = new Vector3(1, 0, 1);
            Assert.True(Spawner.SpawnOutside("mouthdog|dog"));
            Assert.True(RoundManager.Instance.SpawnedEnemies.Last().isOutside);
        }

        [Fact]
        public void ScrapBonusNeverDropsBelowZero()
        {
            // 30 levels at 10 points is a 300-point penalty, far above any tier bonus, so values
            // must stop at their base of 100.
            Host.Load("[General]", "NormalDayChance = 0", "[LategameUpgrades]", "MidasLevelOverride = 30", "MidasPenaltyPerLevel = 10");
            foreach (var item in StandInGame.Moon("Vow", "C").spawnableScrap) item.minValue = item.maxValue = 100;
            Host.Land("Vow", "C");
            // This confirms an event tier really rolled, so the bonus and penalty both applied.
            Assert.True(ChaosDirector.ActiveTier > 0);
            Assert.All(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), s => Assert.Equal(100, s.scrapValue));
        }

        [Fact]
        public void MidasLevelComesFromTheOverrideElseFromTheOtherPlugin()
        {
            Host.Load();
            // No override and no other plug-in gives level 0.
            Assert.Equal(0, LguCompat.GetMidasLevel());
            var info = new PluginInfo();
            // The fake is registered under the GUID LguCompat looks for, and a MidasTouchUpgrade
            // object is then created for it to find.
            Chainloader.PluginInfos["com.malco.lethalcompany.moreshipupgrades"] = info;
            info.Instance = new GameObject("Fake upgrades").AddComponent<FakeUpgradesPlugin>();
            new GameObject("Midas").AddComponent<MidasTouchUpgrade>();
            Assert.Equal(4, LguCompat.GetMidasLevel());
            // The override beats the other plug-in's 4.
            ChaosPlugin.MidasLevelOverride.Value = 2;
            Assert.Equal(2, LguCompat.GetMidasLevel());
        }

        [Fact]
        public void BountyCommandsRefuseWhatTheyCannotDo()
        {
            Host.Load("[General]", "EventChance = 0");
            Host.Land("Vow", "C");
            // On a moon, taking is refused, and claim or abandon without a bounty each get their
            // own reply.
            Assert.Contains("Not here", Host.Terminal("bounty take 1"));
            Assert.Contains("You've got nothing", Host.Terminal("bounty claim"));
            Assert.Contains("You don't have a bounty", Host.Terminal("bounty abandon"));
            Host.Land(null, null);
            // An index beyond the board and a non-number both get "Which one?".
            Assert.Contains("Which one?", Host.Terminal("bounty take 99"));
            Assert.Contains("Which one?", Host.Terminal("bounty take x"));
            Host.Terminal("bounty take 1");
            Assert.Contains("Not done yet", Host.Terminal("bounty claim"));
            Assert.Contains("already got a job", Host.Terminal("bounty take 1"));
            NetworkManager.Singleton.IsServer = false;
            Assert.Contains("Only the host", Host.Terminal("bounty"));
            // This is checked while still a guest, so the disabled reply is expected ahead of the
            // host-only one.
            ChaosPlugin.BountyEnabled.Value = false;
            Assert.Contains("isn't taking business", Host.Terminal("bounty"));
        }

        [Fact]
        public void BountyPayoutAddsTheBonusOfTheHardestTierHunted()
        {
            Host.Load("[General]", "NormalDayChance = 0", "[Merciless]", "ChanceOnArtificeAndSPlusPlusMoons = 1");
            Host.Land(null, null);
            var (type, count, reward) = Host.TakeBounty();
            Host.Land("Titan", "S++");
            for (int i = 0; i < count; i++)
            {
                // A y of -150 makes each kill count as inside.
                RoundManager.Instance.SpawnEnemyGameObject(new Vector3(0, -150, 0), 0, -1, type);
                RoundManager.Instance.SpawnedEnemies.Last().KillEnemy();
            }
            // An outside kill does not count.
            RoundManager.Instance.SpawnEnemyGameObject(new Vector3(0, 0, 0), 0, -1, type);
            RoundManager.Instance.SpawnedEnemies.Last().KillEnemy();
            Host.Land(null, null);
            // The Tier 6 bonus is 6 × 6%, so a reward of 200 would pay round(200 × 1.36) = 272.
            int pay = (int)Math.Round(reward * (1 + 0.06 * 6));
            Assert.Contains("+" + pay + " credits (includes the Tier 6 hunting bonus)", Host.Terminal("bounty claim"));
        }

        [Fact]
        public void IntercomWeighsLongClipsOnMercilessOnly()
        {
            Host.Load();
            // Intercom is reached by reflection, and LoadClips must run before PickClip so that
            // there are clips to weigh.
            var intercom = typeof(ChaosPlugin).Assembly.GetType("ChaosMoons.Intercom");
            intercom.GetMethod("LoadClips", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var pick = intercom.GetMethod("PickClip", BindingFlags.NonPublic | BindingFlags.Static);
            // Clips sort as burst_long, burst_short, voice_in_static: weights 2, 1, 2 on tier 6.
            ChaosDirector.Rng = new FixedRandom(0.35);
            // On tier 6 the weights 2, 1 and 2 total 5; 0.35 × 5 = 1.75 falls below 2, giving clip
            // 0. On tier 5, with equal weights, 0.35 × 3 = 1.05 gives clip 1.
            Assert.Equal(0, pick.Invoke(null, new object[] { 6 }));
            Assert.Equal(1, pick.Invoke(null, new object[] { 5 }));
        }

        [Fact]
        public void IntercomMessageIsPlayedByGuestsOnlyAndWhenEnabled()
        {
            Host.Load();
            // On the host the message plays nothing; as a guest clip 0 plays burst_long, until the
            // intercom is turned off.
            Assert.DoesNotContain("[sound]", Host.ReceiveIntercom(0));
            NetworkManager.Singleton.IsServer = false;
            Assert.Contains("[sound] burst_long.wav", Host.ReceiveIntercom(0));
            ChaosPlugin.IntercomEnabled.Value = false;
            Assert.DoesNotContain("[sound]", Host.ReceiveIntercom(0));
        }
    }
}
