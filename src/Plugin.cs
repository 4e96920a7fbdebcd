/*
 * Registers the mod with BepInEx. In Awake it binds every setting to a static ConfigEntry field
 * through small helpers that attach the allowed range, and builds one reward entry per tier from
 * the parallel tier arrays. It then applies the assembly's Harmony patches and hands the Harmony
 * instance to Bounties.TryPatchKill. Other classes, such as Intercom, read these entries' Value
 * whenever they need a setting. A Harmony postfix on StartOfRound.Start calls
 * Intercom.RegisterClientHandler so the intercom message handler is in place for every round.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChaosMoons
{
    /// <summary>
    /// The GUID also names the Harmony instance in Awake, and the version string is repeated in the
    /// load log line.
    /// </summary>
    [BepInPlugin(GUID, "Chaos Moons", "1.11.0")]
    public class ChaosPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.chaosmoons.lethalcompany";
        internal static ChaosPlugin Instance;
        /// <summary>
        /// Null until Awake runs; Intercom logs through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Config.Bind returns the entry already bound for the same section and key, and the range
        /// makes BepInEx clamp values read from the file, so a hand-edited 5 for a 0-1 chance
        /// becomes 1.
        /// </summary>
        private ConfigEntry<float> F(string sec, string key, float def, string desc, float min, float max)
        { return Config.Bind(sec, key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max))); }
        private ConfigEntry<int> I(string sec, string key, int def, string desc, int min, int max)
        { return Config.Bind(sec, key, def, new ConfigDescription(desc, new AcceptableValueRange<int>(min, max))); }
        /// <summary>
        /// Booleans get no acceptable-value check, since any parsed value is valid.
        /// </summary>
        private ConfigEntry<bool> B(string sec, string key, bool def, string desc)
        { return Config.Bind(sec, key, def, desc); }

        /// <summary>
        /// Every static entry below is null until BepInEx has loaded the plugin and run this.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Section and key together identify each entry in the config file, so renaming either
            // starts a new entry at its default and leaves the old value unused.
            EventChance = F("General", "EventChance", 1f,
                "Chance (0-1) that a moon gets an event. 1 = every moon.", 0f, 1f);
            MoonBias = F("General", "MoonDifficultyBias", 1.1f,
                "How strongly moon danger rating shifts tier odds. 0 = tiers are equally likely everywhere (shaped by base weights). Higher = safer moons favour low tiers harder, dangerous moons favour high tiers harder.",
                0f, 3f);
            MinSpawnDistance = F("Fairness", "MinSpawnDistance", 18f, "Event enemies try to spawn at least this many metres away from every living player.", 0f, 60f);
            AllowOutsideEvents = B("General", "AllowOutsideEvents", true, "Allow the few events that spawn something outside the facility.");
            NormalDayChance = F("General", "NormalDayChance", 0.30f, "Chance (0-1) that a low-risk moon gets no event at all (a normal day, normal loot).", 0f, 1f);
            NormalDayMaxRating = I("General", "NormalDayMaxRating", 1, "Which moons count as low-risk for NormalDayChance, by risk rating: 0 = Safe only, 1 = Safe and D, 2 = up to C, and so on.", 0, 7);
            ExtraMobChance = F("Difficulty", "ExtraMobChance", 0.35f, "Chance (0-1) that a spawned event mob arrives with a second, different mob from the same vent. The companion is picked to suit the tier. Capped per event. 0 = off.", 0f, 1f);
            NightmareDarkStartChance = F("Difficulty", "NightmareDarkStartChance", 0.50f, "Chance (0-1) that a Nightmare (tier 5) moon starts with the facility lights off. Flip the breaker to restore power.", 0f, 1f);
            // Tier 3 is scaled by the square root, so the default 0.7 becomes about 0.84 for tier
            // 3, while tiers 4 and 5 take the full 0.7.
            EarlyHighTierMultiplier = F("QuotaRamp", "EarlyHighTierMultiplier", 0.7f,
                "At quota 0, the odds of tiers 3-5 are multiplied by this (tier 3 by its square root). 1 = no early reduction. Tier 6 is not affected.", 0f, 1f);
            // The minimum of 1 means the ramp always spans at least one quota.
            QuotasUntilFullOdds = I("QuotaRamp", "QuotasUntilFullOdds", 6,
                "How many quotas must be fulfilled before high-tier odds are back to full. The change is gradual.", 1, 20);
            // Tiers are 1-based here, matching the reward entry keys, so the default 4 means
            // Brutal and up.
            JesterBlockMinTier = I("Jester", "BlockFromTier", 4, "On events of this tier or higher, jesters can't be among the first few spawns.", 1, 6);
            JesterFreeSpawns = I("Jester", "NoJesterFirstSpawns", 2, "How many mobs spawn before a jester is allowed (on tiers set above).", 0, 10);
            MercilessChanceHigh = F("Merciless", "ChanceOnSAndSPlusMoons", 0.05f, "Chance (0-1) of a Merciless (tier 6) event on S and S+ moons.", 0f, 1f);
            MercilessChanceTop = F("Merciless", "ChanceOnArtificeAndSPlusPlusMoons", 0.10f, "Chance (0-1) of a Merciless (tier 6) event on Artifice and S++ moons.", 0f, 1f);
            MercilessDarkStartChance = F("Merciless", "DarkStartChance", 1.0f, "Chance (0-1) that a Merciless moon starts with the facility lights off.", 0f, 1f);
            // The 0.2-2 range keeps timers between a fifth of and double their base; the default
            // 0.7 turns a 100 s timer into 70 s.
            SpawnDelayMultiplier = F("Pacing", "SpawnDelayMultiplier", 0.7f,
                "Multiplies every event timer. 0.7 = event mobs spawn 30% sooner. 1 = original pacing. Warning flickers before spawns are NOT shortened.", 0.2f, 2f);
            NightmareBlackoutDelay = F("Pacing", "NightmareBlackoutDelay", 40f, "Seconds (roughly) after landing before the blackout hits on Nightmare (tier 5) events.", 5f, 120f);
            PlayerScalingEnabled = B("PlayerScaling", "Enabled", true,
                "Scale event pressure with the number of living players, so solo runs and big lobbies both feel fair.");
            // The description's figures fit one step per player away from four: solo is 1 − 3 ×
            // 0.13 = 0.61 and six players is 1 + 2 × 0.13 = 1.26, both inside the 0.6-1.5 bounds
            // below.
            PlayerScaleStep = F("PlayerScaling", "ScalePerPlayer", 0.13f,
                "Pressure change per living player compared to a 4-player team. 0.13 = a solo player gets about 61% of the pressure, 6 players get about 126%.", 0f, 0.4f);
            PlayerScaleMin = F("PlayerScaling", "MinScale", 0.6f, "Lowest pressure multiplier (affects companion mob chance/cap and spawn pacing).", 0.2f, 1f);
            PlayerScaleMax = F("PlayerScaling", "MaxScale", 1.5f, "Highest pressure multiplier for big lobbies.", 1f, 3f);
            AllowRiskCommands = B("RiskChoice", "AllowRiskCommands", true, "Let the host use 'chaos bump' / 'chaos calm' in the terminal to raise or lower the next moon's tier by one.");
            // Read by Intercom.Routine on the host, which then plays nothing on tiers 5 and 6, and
            // by each guest's OnMessage before it plays a received burst.
            IntercomEnabled = B("Intercom", "Enabled", true,
                "Nightmare and Merciless moons play glitchy intercom noises from the ship speaker that can lure eyeless dogs toward the ship.");
            // Play clamps this to 0-1 again before PlayOneShot.
            IntercomVolume = F("Intercom", "Volume", 0.6f, "Volume (0-1) of the intercom glitches. Players without this mod do not hear the sound itself.", 0f, 1f);
            IntercomFirstDelay = F("Intercom", "FirstBurstDelaySeconds", 60f, "Minimum time after landing before the first burst can play.", 10f, 600f);
            // Routine draws each gap uniformly between these two and swaps them if min exceeds
            // max, which the shared 20-1200 range allows; the defaults average 235 s.
            NightmareIntercomMin = F("Intercom", "NightmareMinSeconds", 170f, "Nightmare: shortest gap between bursts (rare).", 20f, 1200f);
            NightmareIntercomMax = F("Intercom", "NightmareMaxSeconds", 300f, "Nightmare: longest gap between bursts.", 20f, 1200f);
            // The Merciless defaults average 90 s, and this range's lower bound is 10 s rather
            // than 20.
            MercilessIntercomMin = F("Intercom", "MercilessMinSeconds", 60f, "Merciless: shortest gap between bursts (more common).", 10f, 1200f);
            MercilessIntercomMax = F("Intercom", "MercilessMaxSeconds", 120f, "Merciless: longest gap between bursts.", 10f, 1200f);
            // Rolled against NextDouble once per Merciless burst; the second burst does not roll
            // again, so at most two come together.
            MercilessDoubleBurstChance = F("Intercom", "MercilessDoubleBurstChance", 0.25f, "Merciless: chance (0-1) that a burst is followed by a second one a few seconds later.", 0f, 1f);
            // Only gates PlayAudibleNoise in Intercom.Fire; the sound and the message to guests go
            // out either way.
            IntercomLuresDogs = B("Intercom", "LureDogs", true,
                "Each burst also makes a real in-game noise at the ship speaker so eyeless dogs on the map hear it.");
            IntercomNoiseRange = F("Intercom", "NoiseRange", 45f, "How far (metres) the noise carries to dogs.", 5f, 150f);
            IntercomNoiseLoudness = F("Intercom", "NoiseLoudness", 0.9f, "How loud the noise counts as for enemy hearing (the game's default footstep is around 0.5-1).", 0f, 2f);
            // Both distances are copied onto the shared AudioSource before every burst, so edits
            // apply to the next one.
            IntercomMinDistance = F("Intercom", "SoundMinDistance", 5f, "Distance (metres) within which the intercom sound is at full volume.", 1f, 50f);
            IntercomMaxDistance = F("Intercom", "SoundMaxDistance", 70f, "Distance (metres) beyond which the intercom sound can't be heard.", 10f, 200f);
            BountyEnabled = B("Bounty", "Enabled", true, "Enables the shady contact's bounty board (terminal command: bounty).");
            BountyRewardMultiplier = F("Bounty", "RewardMultiplier", 1.0f, "Scales every bounty payout.", 0.1f, 5f);
            BountyTierBonus = F("Bounty", "PayoutBonusPerTier", 0.06f, "Extra payout (as a fraction) per Chaos Moons tier of the hardest moon where a target died. 0.06 = +6% per tier.", 0f, 0.5f);
            BountyRequireCompany = B("Bounty", "RequireCompany", true, "Taking and claiming bounties needs the ship routed to the Company.");
            BountyChatUpdates = B("Bounty", "ChatUpdates", true, "Post bounty progress in chat when a target dies.");
            BountySmallCount = I("Bounty", "SmallJobsOnBoard", 4, "How many small jobs are offered each trip.", 0, 8);
            BountyBundleCount = I("Bounty", "BundleContractsOnBoard", 2, "How many big bundle contracts are offered each trip.", 0, 6);
            ShowSummary = B("Summary", "ShowSummary", true,
                "After the ship leaves, post a one-line summary of the event (tier, event, bonus, mobs spawned).");
            SummaryToEveryone = B("Summary", "ShowToEveryone", true,
                "true = posted in chat so everyone sees it. false = only the host sees it as a HUD tip.");
            // With the default 2, Midas level 3 takes 6 points off a tier's bonus, so Nightmare's
            // 45% would become 39%.
            MidasPenaltyPerLevel = F("LategameUpgrades", "MidasPenaltyPerLevel", 2f,
                "Each Midas Touch level reduces the tier scrap bonus by this many percentage points (never below 0).", 0f, 10f);
            // -1 is the only value meaning auto-detect; the range rules out other negatives.
            MidasLevelOverride = I("LategameUpgrades", "MidasLevelOverride", -1,
                "-1 = auto-detect from Lategame Upgrades. 0 or higher = use this level instead (use it if auto-detect fails; check the BepInEx log for '[LGU compat]').", -1, 30);
            ShowOnScreen = B("Indicator", "ShowOnScreen", true,
                "Show a small always-on tier readout in a screen corner while you're on the moon. Set to false to remove it.");
            // No helper covers strings, so this binds directly; AcceptableValueList limits it to
            // the four corner names, and BepInEx falls back to the first listed value, TopRight,
            // for anything else.
            OnScreenCorner = Config.Bind("Indicator", "OnScreenCorner", "TopRight",
                new ConfigDescription("Where the readout sits.", new AcceptableValueList<string>("TopRight", "TopLeft", "BottomRight", "BottomLeft")));
            OnScreenShowsTierName = B("Indicator", "OnScreenShowsTierName", true, "Include the tier name (e.g. 'Hostile') next to the stars. Set to false for stars only.");
            ShowIndicator = B("Indicator", "ShowIndicator", true,
                "Show a subtle tension line (e.g. 'Tension: ***---') shortly after landing.");
            IndicatorForEveryone = B("Indicator", "ShowToEveryone", true,
                "true = posted in chat so every player sees it (others don't need the mod). false = only the host sees it as a HUD tip.");
            IndicatorShowsEventName = B("Indicator", "ShowEventName", false,
                "Also reveal the event name in the indicator (spoils the surprise).");
            // Builds keys such as Tier5_Nightmare_ScrapValueBonusPercent; index i runs over
            // TierNames, DefaultReward and RewardPercent together, so tier t is read from
            // RewardPercent[t − 1].
            for (int i = 0; i < TierNames.Length; i++)
                RewardPercent[i] = F("Rewards", "Tier" + (i + 1) + "_" + TierNames[i] + "_ScrapValueBonusPercent",
                    DefaultReward[i], "Bonus % to scrap value on moons rolling tier " + (i + 1) + " (" + TierNames[i] + ").", 0f, 200f);

            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // StartOfRoundStartPatch below.
            Harmony harmony = new Harmony(GUID);
            harmony.PatchAll();
            Bounties.TryPatchKill(harmony);
            Log.LogInfo("Chaos Moons 1.11.0 loaded.");
        }

        /// <summary>
        /// Index 0 is tier 1, so Nightmare is index 4 and Merciless is index 5; Intercom compares
        /// tiers 5 and 6 on the 1-based scale.
        /// </summary>
        internal static readonly string[] TierNames = { "Uneasy", "Tense", "Hostile", "Brutal", "Nightmare", "Merciless" };
        /// <summary>
        /// Same order and length as TierNames; these become the defaults of the reward entries.
        /// </summary>
        internal static readonly float[] DefaultReward = { 5f, 12f, 20f, 30f, 45f, 60f };
        /// <summary>
        /// Sized six to match TierNames; each slot is null until the loop in Awake fills it.
        /// </summary>
        internal static ConfigEntry<float>[] RewardPercent = new ConfigEntry<float>[MaxTier];
        /// <summary>
        /// Equals the six entries in each tier array.
        /// </summary>
        internal const int MaxTier = 6;

        /// <summary>
        /// Static, so other classes read Value at use time without a plugin reference, and a
        /// changed setting is seen at its next read.
        /// </summary>
        internal static ConfigEntry<float> EventChance, MoonBias, MinSpawnDistance;
        internal static ConfigEntry<bool> AllowOutsideEvents;
        internal static ConfigEntry<float> NormalDayChance;
        internal static ConfigEntry<int> NormalDayMaxRating;
        internal static ConfigEntry<float> ExtraMobChance;
        internal static ConfigEntry<float> NightmareDarkStartChance;
        internal static ConfigEntry<float> EarlyHighTierMultiplier;
        internal static ConfigEntry<int> QuotasUntilFullOdds;
        internal static ConfigEntry<int> JesterBlockMinTier, JesterFreeSpawns;
        internal static ConfigEntry<float> MercilessChanceHigh, MercilessChanceTop;
        internal static ConfigEntry<float> MercilessDarkStartChance;
        internal static ConfigEntry<float> SpawnDelayMultiplier, NightmareBlackoutDelay;
        internal static ConfigEntry<float> MidasPenaltyPerLevel;
        internal static ConfigEntry<int> MidasLevelOverride;
        internal static ConfigEntry<bool> ShowOnScreen;
        internal static ConfigEntry<string> OnScreenCorner;
        internal static ConfigEntry<bool> OnScreenShowsTierName;
        internal static ConfigEntry<bool> ShowIndicator, IndicatorForEveryone, IndicatorShowsEventName;
        internal static ConfigEntry<bool> PlayerScalingEnabled;
        internal static ConfigEntry<float> PlayerScaleStep, PlayerScaleMin, PlayerScaleMax;
        internal static ConfigEntry<bool> AllowRiskCommands;
        internal static ConfigEntry<bool> IntercomEnabled;
        internal static ConfigEntry<float> IntercomVolume, IntercomFirstDelay;
        internal static ConfigEntry<float> NightmareIntercomMin, NightmareIntercomMax;
        internal static ConfigEntry<float> MercilessIntercomMin, MercilessIntercomMax, MercilessDoubleBurstChance;
        internal static ConfigEntry<bool> IntercomLuresDogs;
        internal static ConfigEntry<float> IntercomNoiseRange, IntercomNoiseLoudness;
        internal static ConfigEntry<float> IntercomMinDistance, IntercomMaxDistance;
        internal static ConfigEntry<bool> BountyEnabled;
        internal static ConfigEntry<float> BountyRewardMultiplier, BountyTierBonus;
        internal static ConfigEntry<bool> BountyRequireCompany, BountyChatUpdates;
        internal static ConfigEntry<int> BountySmallCount, BountyBundleCount;
        internal static ConfigEntry<bool> ShowSummary, SummaryToEveryone;
    }

    /// <summary>
    /// The postfix runs after each StartOfRound.Start, on host and guests alike, so each new round
    /// object re-registers the intercom message handler; RegisterClientHandler removes the old one
    /// first.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartOfRoundStartPatch
    {
        static void Postfix() { Intercom.RegisterClientHandler(); }
    }
}
