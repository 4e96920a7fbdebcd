/*
 * Decides each moon's chaos on the host. When a level loads it resets the per-moon counters and
 * Spawner's cache, hands the level to Bounties, then rolls a normal day or a tier 1-6 from the
 * settings and the moon's risk rating, picks one event of that tier from Events.All and starts it
 * and the intercom on ChaosRunner. It also gives the tier's scrap value bonus, posts the summary
 * after the ship leaves, holds the pending risk command from the terminal and scales event
 * pressure by the number of living players. The Harmony patches below join it to the game's level
 * load, scrap spawn, ship departure and terminal parsing.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChaosMoons
{
    internal static class ChaosDirector
    {
        /// <summary>The one generator that every roll of the mod draws from.</summary>
        internal static System.Random Rng = new System.Random();
        /// <summary>0 when this moon has no event, else its tier 1-6.</summary>
        internal static int ActiveTier;
        internal static ChaosEvent ActiveEvent;
        /// <summary>Per-moon counters, reset on each level load and shown in the summary.</summary>
        internal static int Blackouts, MobsSpawned, IntercomBursts;
        /// <summary>+1 after 'chaos bump', -1 after 'chaos calm', 0 when no command is pending.</summary>
        internal static int PendingShift;

        /// <summary>Tiers 1-5 before the moon's rating and the quota ramp shape them.</summary>
        private static readonly float[] BaseWeights = { 30f, 27f, 20f, 14f, 9f };
        /// <summary>Risk letters in rating order, so Safe is 0 and S++ is 7.</summary>
        private static readonly string[] Ratings = { "Safe", "D", "C", "B", "A", "S", "S+", "S++" };

        /// <summary>
        /// 1 + (living players - 4) x ScalePerPlayer, clamped to MinScale-MaxScale; 1 when player
        /// scaling is off. With the defaults a solo player gets 0.61 and six players 1.26.
        /// </summary>
        internal static float PlayerScale()
        {
            if (!ChaosPlugin.PlayerScalingEnabled.Value) return 1f;
            int living = Spawner.LivingPlayerPositions().Count;
            return Mathf.Clamp(1f + (living - 4) * ChaosPlugin.PlayerScaleStep.Value,
                ChaosPlugin.PlayerScaleMin.Value, ChaosPlugin.PlayerScaleMax.Value);
        }

        /// <summary>The moon's risk rating, Safe = 0 to S++ = 7; an unknown letter counts as Safe.</summary>
        internal static int RiskRating(SelectableLevel level)
        {
            return Math.Max(0, Array.IndexOf(Ratings, (level.riskLevel ?? "").Trim()));
        }

        /// <summary>
        /// Runs on the host for every level load: resets the moon's state, then rolls and starts its
        /// event. The Company, a level without enemies and scrap, gets none.
        /// </summary>
        internal static void OnLevelLoaded(SelectableLevel level)
        {
            ActiveTier = 0; ActiveEvent = null;
            Blackouts = 0; MobsSpawned = 0; IntercomBursts = 0;
            Spawner.ClearCache();
            Bounties.OnLevelLoaded(level);
            if (level == null || !level.spawnEnemiesAndScrap) return;

            int tier = RollTier(level);
            // Outside events are left out when they are turned off; every tier keeps inside ones.
            var pool = Events.All.Where(e => e.Tier == tier && (ChaosPlugin.AllowOutsideEvents.Value || !e.UsesOutside)).ToList();
            if (tier == 0 || pool.Count == 0)
            {
                ChaosPlugin.Log.LogInfo("Chaos Moons: " + level.PlanetName + " gets a normal day.");
                return;
            }
            ActiveEvent = pool[Rng.Next(pool.Count)];
            ActiveTier = tier;
            ChaosPlugin.Log.LogInfo(string.Format("Chaos Moons: {0} rolled tier {1} ({2}): {3}.",
                level.PlanetName, tier, ChaosPlugin.TierNames[tier - 1], ActiveEvent.Name));
            // Both coroutines wait for the landing themselves.
            ChaosRunner.Get().StartCoroutine(Events.RunEvent(ActiveEvent));
            ChaosRunner.Get().StartCoroutine(Intercom.Routine(tier));
        }

        /// <summary>
        /// 0 for no event, else a tier 1-6: EventChance, then the normal day on low-risk moons, then
        /// Merciless on its moons, then tiers 1-5 by weight; a pending risk command then moves the
        /// tier by one and is used up.
        /// </summary>
        internal static int RollTier(SelectableLevel level)
        {
            int rating = RiskRating(level);
            if (Rng.NextDouble() >= ChaosPlugin.EventChance.Value) return 0;
            if (rating <= ChaosPlugin.NormalDayMaxRating.Value && Rng.NextDouble() < ChaosPlugin.NormalDayChance.Value) return 0;
            bool top = rating == 7 || (level.PlanetName ?? "").IndexOf("Artifice", StringComparison.OrdinalIgnoreCase) >= 0;
            float merciless = top ? ChaosPlugin.MercilessChanceTop.Value : rating >= 5 ? ChaosPlugin.MercilessChanceHigh.Value : 0f;
            int tier = merciless > 0f && Rng.NextDouble() < merciless ? ChaosPlugin.MaxTier : WeightedTier(TierWeights(rating));
            if (PendingShift != 0)
            {
                tier = Mathf.Clamp(tier + PendingShift, 1, ChaosPlugin.MaxTier);
                PendingShift = 0;
            }
            return tier;
        }

        /// <summary>
        /// Weights of tiers 1-5. MoonDifficultyBias tilts the base weights towards low tiers on safe
        /// moons and high tiers on dangerous ones (0 leaves them as they are); the quota ramp then
        /// scales tiers 4-5 by a multiplier that climbs from EarlyHighTierMultiplier at quota 0 to 1
        /// after QuotasUntilFullOdds quotas, and tier 3 by its square root.
        /// </summary>
        internal static float[] TierWeights(int rating)
        {
            // -1 on Safe moons, 0 between B and A, +1 on S++ moons.
            float lean = (rating - 3.5f) / 3.5f;
            int quotas = TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;
            float ramp = Mathf.Lerp(ChaosPlugin.EarlyHighTierMultiplier.Value, 1f, quotas / (float)ChaosPlugin.QuotasUntilFullOdds.Value);
            float[] w = new float[BaseWeights.Length];
            for (int i = 0; i < w.Length; i++)
            {
                // Tier 3 (index 2) is the pivot: tiers below it gain on safe moons, above it on dangerous ones.
                w[i] = BaseWeights[i] * Mathf.Exp(ChaosPlugin.MoonBias.Value * lean * (i - 2) / 2f);
                if (i == 2) w[i] *= Mathf.Sqrt(ramp);
                else if (i > 2) w[i] *= ramp;
            }
            return w;
        }

        private static int WeightedTier(float[] w)
        {
            double r = Rng.NextDouble() * w.Sum();
            for (int i = 0; i < w.Length; i++)
            {
                r -= w[i];
                if (r < 0) return i + 1;
            }
            return w.Length;
        }

        /// <summary>
        /// The tier's bonus % less MidasPenaltyPerLevel per Midas Touch level, never below 0; 0 on a
        /// moon without a tier.
        /// </summary>
        internal static float ScrapBonusPercent()
        {
            if (ActiveTier < 1) return 0f;
            return Mathf.Max(0f, ChaosPlugin.RewardPercent[ActiveTier - 1].Value
                                 - ChaosPlugin.MidasPenaltyPerLevel.Value * LguCompat.GetMidasLevel());
        }

        /// <summary>'chaos bump' / 'chaos calm': the host's request to move the next moon's tier by one.</summary>
        internal static string RiskCommand(string verb)
        {
            if (RoundManager.Instance == null || !RoundManager.Instance.IsServer) return "\nOnly the host can change the next moon's risk.\n\n";
            if (!ChaosPlugin.AllowRiskCommands.Value) return "\nRisk commands are turned off in the config (RiskChoice / AllowRiskCommands).\n\n";
            PendingShift = verb == "bump" ? 1 : -1;
            return string.Format("\nNoted. If the next moon rolls a tier, it will be one {0} (within 1-{1}).\n\n",
                PendingShift > 0 ? "higher" : "lower", ChaosPlugin.MaxTier);
        }

        /// <summary>Posts the one-line summary on the host once the ship has left a moon with a tier.</summary>
        internal static void OnShipLeft()
        {
            if (ActiveTier < 1 || !ChaosPlugin.ShowSummary.Value || RoundManager.Instance == null || !RoundManager.Instance.IsServer) return;
            try
            {
                string text = string.Format("Chaos Moons: Tier {0} {1} - {2} | scrap +{3:0}% | {4} mob(s) spawned, {5} blackout(s), {6} intercom burst(s)",
                    ActiveTier, ChaosPlugin.TierNames[ActiveTier - 1], ActiveEvent != null ? ActiveEvent.Name : "?",
                    ScrapBonusPercent(), MobsSpawned, Blackouts, IntercomBursts);
                if (ChaosPlugin.SummaryToEveryone.Value) HUDManager.Instance.AddTextToChatOnServer(text, -1);
                else HUDManager.Instance.DisplayTip("Chaos Moons", text, false, false, "LC_Tip1");
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Summary failed: " + e.Message); }
        }

        /// <summary>
        /// The on-screen readout, e.g. "Chaos *** Hostile", while the ship is down on a moon with a
        /// tier and ShowOnScreen is on; null otherwise.
        /// </summary>
        internal static string ReadoutText()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (!ChaosPlugin.ShowOnScreen.Value || ActiveTier < 1 || sor == null || !sor.shipHasLanded || sor.inShipPhase) return null;
            return "Chaos " + new string('*', ActiveTier)
                + (ChaosPlugin.OnScreenShowsTierName.Value ? " " + ChaosPlugin.TierNames[ActiveTier - 1] : "");
        }
    }

    /// <summary>The host rolls each moon when its level loads.</summary>
    [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
    internal static class LoadNewLevelPatch
    {
        static void Postfix(RoundManager __instance, SelectableLevel newLevel)
        {
            try { if (__instance.IsServer) ChaosDirector.OnLevelLoaded(newLevel); }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Moon roll failed: " + e); }
        }
    }

    /// <summary>Raises the scrap value multiplier by the tier bonus while the host spawns scrap, then restores it.</summary>
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    internal static class SpawnScrapPatch
    {
        static void Prefix(RoundManager __instance, out float __state)
        {
            __state = __instance.scrapValueMultiplier;
            if (__instance.IsServer) __instance.scrapValueMultiplier *= 1f + ChaosDirector.ScrapBonusPercent() / 100f;
        }
        static void Postfix(RoundManager __instance, float __state) { __instance.scrapValueMultiplier = __state; }
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    internal static class ShipHasLeftPatch
    {
        static void Postfix() { ChaosDirector.OnShipLeft(); }
    }

    /// <summary>
    /// Answers 'bounty ...' and 'chaos bump' / 'chaos calm' in the terminal; every other sentence
    /// goes to the game's own parsing.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalParsePatch
    {
        static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string text = __instance.screenText.text;
                string[] words = text.Substring(text.Length - __instance.textAdded).Trim().ToLowerInvariant()
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string reply = null;
                if (words.Length > 0 && words[0] == "bounty") reply = Bounties.HandleCommand(words);
                else if (words.Length > 1 && words[0] == "chaos" && (words[1] == "bump" || words[1] == "calm")) reply = ChaosDirector.RiskCommand(words[1]);
                if (reply == null) return true;
                __result = ScriptableObject.CreateInstance<TerminalNode>();
                __result.displayText = reply;
                __result.clearPreviousText = true;
                return false;
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Terminal command failed: " + e.Message); return true; }
        }
    }
}
