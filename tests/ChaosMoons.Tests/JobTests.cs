/*
 * One short test a job (2-11 of the project's list), through the plug-in as Awake and its patches
 * join it, with the stand-in game as the host.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChaosMoons.Tests
{
    public class JobTests
    {
        // Every moon rolls a tier, Merciless on S++ moons.
        static readonly string[] Always = { "[General]", "NormalDayChance = 0", "[Merciless]", "ChanceOnArtificeAndSPlusPlusMoons = 1" };

        [Fact]
        public void MoonRollGivesATieredEventAndTheCompanyNone()
        {
            // With NormalDayChance at 0 and the Merciless chance at 1, an S++ moon has no
            // randomness left, so it must roll tier 6.
            Host.Load(Always);
            Host.Land("Titan", "S++");
            Assert.Equal(6, ChaosDirector.ActiveTier);
            Assert.Equal(6, ChaosDirector.ActiveEvent.Tier);
            Assert.Contains("Titan rolled tier 6 (Merciless)", Host.Said());
            // Passing null routes to StandInGame.Company(), and the test expects no tier there.
            Host.Land(null, null);
            Assert.Equal(0, ChaosDirector.ActiveTier);
        }

        [Fact]
        public void EventRunsAfterLandingSpawnsAndShowsTheIndicatorThenStopsWhenTheShipLeaves()
        {
            Host.Load(Always);
            Host.Land("Titan", "S++");
            // Advancing the simulation lets the event's coroutines run; everything they print is
            // read at once afterwards.
            Simulation.Advance(300);
            string said = Host.Said();
            // Six stars stand for tier 6.
            Assert.Contains("[chat] Tension: ******", said);
            Assert.Contains("[spawn]", said);
            Assert.Contains("[power] facility power off", said);
            Assert.True(ChaosDirector.MobsSpawned > 0);
            StartOfRound.Instance.ShipLeave();
            // A second equal stretch after ShipLeave must print no spawns, which shows the event
            // stopped with the ship.
            Simulation.Advance(300);
            Assert.DoesNotContain("[spawn]", Host.Said());
        }

        [Fact]
        public void TensionIndicatorIsALocalTipWhenNotForEveryone()
        {
            // The tier is not forced here, so Vow rolls some event tier. The regex accepts any run
            // of stars followed by dashes, so it holds whichever tier came up.
            Host.Load("[General]", "NormalDayChance = 0", "[Indicator]", "ShowToEveryone = false");
            Host.Land("Vow", "C");
            Simulation.Advance(10);
            Assert.Matches(@"\[tip\] Tension: \*+-*", Host.Said());
        }

        [Fact]
        public void ScrapIsWorthTheTierBonusLessTheMidasPenalty()
        {
            Host.Load(Always.Concat(new[] { "[LategameUpgrades]", "MidasLevelOverride = 3" }).ToArray());
            var moon = StandInGame.Moon("Titan", "S++");
            // Fixing every item at 100 before landing makes the bonus arithmetic exact.
            foreach (var item in moon.spawnableScrap) item.minValue = item.maxValue = 100;
            Host.Land("Titan", "S++");
            // Merciless gives 60%, less 3 levels x 2 points.
            Assert.All(Object.FindObjectsOfType<GrabbableObject>(), s => Assert.Equal(154, s.scrapValue));
            // The multiplier stays at 1, so the bonus is applied to each item's scrapValue and not
            // through the round multiplier.
            Assert.Equal(1f, RoundManager.Instance.scrapValueMultiplier);
        }

        [Fact]
        public void SummaryAfterTheShipLeavesInChatOrAsTipOrNone()
        {
            Host.Load(Always);
            Host.Land("Titan", "S++");
            // Clearing the landing output leaves only what ShipLeave prints.
            Host.Said();
            StartOfRound.Instance.ShipLeave();
            // Nothing is advanced between landing and leaving, so every counter in the summary is
            // 0.
            Assert.Matches(@"\[chat\] Chaos Moons: Tier 6 Merciless - .+ \| scrap \+60% \| 0 mob\(s\) spawned, 0 blackout\(s\), 0 intercom burst\(s\)", Host.Said());
            ChaosPlugin.SummaryToEveryone.Value = false;
            Host.Land("Titan", "S++");
            Host.Said();
            StartOfRound.Instance.ShipLeave();
            // As a tip, the asserted text repeats the "Chaos Moons:" prefix.
            Assert.Contains("[tip] Chaos Moons: Chaos Moons: Tier 6", Host.Said());
            ChaosPlugin.ShowSummary.Value = false;
            Host.Land("Titan", "S++");
            Host.Said();
            StartOfRound.Instance.ShipLeave();
            Assert.DoesNotContain("Chaos Moons: Tier", Host.Said());
        }

        [Fact]
        public void TierReadoutSitsInTheConfiguredCornerOnlyOnTheMoon()
        {
            Host.Load(Always.Concat(new[] { "[Indicator]", "OnScreenCorner = BottomLeft" }).ToArray());
            Host.Land("Titan", "S++");
            // One step is enough for the readout to be drawn at the BottomLeft position with tier
            // 6's stars and name.
            Simulation.Advance(1);
            Assert.Contains("[screen] bottom-left at (10, 1046): Chaos ****** Merciless", Host.Said());
            StartOfRound.Instance.ShipLeave();
            Simulation.Advance(1);
            Assert.Contains("[screen] (nothing drawn)", Host.Said());
            // With ShowOnScreen off, not even the "(nothing drawn)" line appears.
            ChaosPlugin.ShowOnScreen.Value = false;
            Host.Land("Titan", "S++");
            Simulation.Advance(1);
            Assert.DoesNotContain("[screen]", Host.Said());
        }

        [Fact]
        public void IntercomBurstsPlayAtTheSpeakerLureDogsAndReachGuests()
        {
            // A 10-unit first delay and a fixed 10-unit gap make at least one burst fall within
            // the 40 units advanced below.
            Host.Load(Always.Concat(new[] { "[Intercom]", "FirstBurstDelaySeconds = 10", "MercilessMinSeconds = 10", "MercilessMaxSeconds = 10" }).ToArray());
            // A second player is added, and the test expects the '[net]' line for the intercom
            // message.
            StandInGame.SetPlayers(2);
            Host.Land("Titan", "S++");
            Simulation.Advance(40);
            string said = Host.Said();
            Assert.Contains("[sound] ", said);
            Assert.Contains("3D at (0.0, 3.0, -2.0)", said);
            Assert.Contains("[net] 'ChaosMoons_Intercom'", said);
            Assert.Contains("[noise] at (0.0, 3.0, -2.0), range 45 m", said);
            Assert.True(ChaosDirector.IntercomBursts >= 1);

            // With IsServer false this machine acts as a guest. Clip 1 is burst_short in the
            // sorted clip order that RuleTests relies on.
            Unity.Netcode.NetworkManager.Singleton.IsServer = false;
            Assert.Contains("[sound] burst_short.wav", Host.ReceiveIntercom(1));
        }

        [Fact]
        public void BountyTakenAtTheCompanyCountsInsideKillsAndPaysOnClaim()
        {
            // Events are off so that no event spawns mix into SpawnedEnemies.
            Host.Load("[General]", "EventChance = 0");
            Host.Land(null, null);
            Host.Terminal("bounty");
            var (type, needed, _) = Host.TakeBounty();
            Host.Land("Vow", "C");
            // A y of -150 places the kills inside, unlike the y of 0 that RuleTests uses for an
            // outside kill.
            for (int i = 0; i < needed; i++) RoundManager.Instance.SpawnEnemyGameObject(new Vector3(0, -150, 0), 0, -1, type);
            RoundManager.Instance.SpawnedEnemies[0].KillEnemy();
            // The rest die without KillEnemy and are found by polling.
            foreach (var e in RoundManager.Instance.SpawnedEnemies.Skip(1)) e.isEnemyDead = true;
            // Two steps give the polling time to find the enemies that were only flagged dead.
            Simulation.Advance(2);
            Assert.Contains("READY TO CLAIM", Host.Terminal("bounty status"));
            StartOfRound.Instance.ShipLeave();
            Host.Land(null, null);
            var term = Object.FindObjectOfType<Terminal>();
            int before = term.groupCredits;
            string claim = Host.Terminal("bounty claim");
            Assert.Contains("Pleasure doing business", claim);
            // The synced credits line must show the new group total.
            Assert.Contains("[credits] " + term.groupCredits + " synced", claim);
            Assert.True(term.groupCredits > before);
        }

        [Fact]
        public void RiskCommandsMoveTheNextTierWithinOneToSixForTheHostOnly()
        {
            Host.Load(Always);
            // Calm lowers the next roll by one, so the forced S++ tier 6 becomes 5; bump raises it
            // back.
            Assert.Contains("one lower", Host.Terminal("chaos calm"));
            Host.Land("Titan", "S++");
            Assert.Equal(5, ChaosDirector.ActiveTier);
            Host.Terminal("chaos bump");
            Host.Land("Titan", "S++");
            Assert.Equal(6, ChaosDirector.ActiveTier);
            // Words that are not chaos commands pass through to the game's own terminal.
            Assert.Contains("[stand-in terminal: the game has no command 'moons']", Host.Terminal("moons"));
            ChaosPlugin.AllowRiskCommands.Value = false;
            Assert.Contains("turned off", Host.Terminal("chaos bump"));
            // Turned-off is checked while still host; only then is the host-only reply checked as
            // a guest.
            Unity.Netcode.NetworkManager.Singleton.IsServer = false;
            Assert.Contains("Only the host", Host.Terminal("chaos bump"));
        }
    }
}
