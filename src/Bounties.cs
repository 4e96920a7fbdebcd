/*
 * Runs a host-side bounty sidequest: a board of kill jobs, one active job, and a reward payout,
 * all driven by terminal commands. Board() builds the jobs lazily once per level load from the
 * shared chaos RNG, Take moves one job into _active, and Claim pays it once every target is done.
 * Kills reach CountKill by two paths: a Harmony postfix on EnemyAI.KillEnemy, and a polling
 * coroutine started by OnLevelLoaded. The Seen set keeps the two paths from counting the same
 * enemy twice. All state is static and lives only in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ChaosMoons
{
    // Shady-contact bounty sidequest. Take a job, kill the listed enemies INSIDE on any
    // moon (outside kills don't count), then claim the reward at the Company.
    // Bounty state is in-memory and host-tracked.
    internal class BountyTarget { public string Alias; public string Name; public int Needed; public int Done; }
    internal class Bounty
    {
        /// <summary>
        /// Complete uses All, so a bounty with no targets would count as complete; Board gives each
        /// small job one target and each bundle three or four.
        /// </summary>
        public List<BountyTarget> Targets = new List<BountyTarget>();
        public bool Bundle;
        public int Reward;
        /// <summary>
        /// The highest ChaosDirector.ActiveTier at any counted kill; Claim scales the reward by it.
        /// </summary>
        public int BestTier;
        public bool Complete { get { return Targets.All(t => t.Done >= t.Needed); } }
        /// <summary>
        /// Progress clamps Done to Needed, so a job reads, for example, "Thumper 2/2" with progress
        /// and "Thumper x2" without.
        /// </summary>
        public string Describe(bool withProgress) { return string.Join(", ", Targets.Select(t => withProgress ? string.Format("{0} {1}/{2}", t.Name, Math.Min(t.Done, t.Needed), t.Needed) : string.Format("{0} x{1}", t.Name, t.Needed))); }
    }

    internal static class Bounties
    {
        private static List<Bounty> _board;
        /// <summary>
        /// Counts level loads; Board() rebuilds whenever this differs from _boardTrip.
        /// </summary>
        private static int _trip;
        private static Bounty _active;
        private static int _completed;
        private static int _earned;
        /// <summary>
        /// Instance IDs of enemies already counted on the current level; it is cleared on each
        /// load.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        internal static void OnLevelLoaded(SelectableLevel level)
        {
            // Bumping the trip discards any untaken jobs, and a fresh board is drawn on the next
            // request.
            _trip++;
            Seen.Clear();
            // Polling only starts when a job is active and the level spawns enemies, so levels
            // without enemies, which AtCompany treats as the Company, get no polling.
            if (ChaosPlugin.BountyEnabled.Value && _active != null && level != null && level.spawnEnemiesAndScrap)
                ChaosRunner.Get().StartCoroutine(Track());
        }

        // Instant kill detection via a postfix on EnemyAI.KillEnemy.
        internal static void TryPatchKill(Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(EnemyAI), "KillEnemy");
                // A missing method leaves polling as the only kill source, and no warning is
                // logged.
                if (m == null) return;
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(Bounties), "KillPostfix"));
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Bounty kill hook unavailable, falling back to polling only: " + e.Message); }
        }

        /// <summary>
        /// Errors are swallowed so the counting can't disturb the game's own kill path.
        /// </summary>
        private static void KillPostfix(EnemyAI __instance) { try { CountKill(__instance); } catch { } }

        // Polling fallback for enemy types that bypass KillEnemy.
        private static IEnumerator Track()
        {
            float waited = 0f;
            // Waits in one-second steps, up to 300 of them, for Events.Active; if it never turns
            // true, the polling loop below is skipped.
            while (!Events.Active && waited < 300f) { yield return new WaitForSeconds(1f); waited++; }
            // Polls twice a second until the events stop or no job is active.
            while (Events.Active && _active != null)
            {
                try
                {
                    var list = RoundManager.Instance.SpawnedEnemies;
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] != null && list[i].isEnemyDead) CountKill(list[i]);
                }
                catch { }
                yield return new WaitForSeconds(0.5f);
            }
        }

        private static void CountKill(EnemyAI enemy)
        {
            if (_active == null || enemy == null || !ChaosPlugin.BountyEnabled.Value) return;
            // Only the host counts, so clients never change progress.
            if (RoundManager.Instance == null || !RoundManager.Instance.IsServer) return;
            if (enemy.isOutside) return; // outside kills don't count
            // Add returns false for an ID already seen, which stops the postfix and polling from
            // double counting.
            if (!Seen.Add(enemy.GetInstanceID())) return;
            // One kill credits only the first unfinished target whose alias matches, then returns.
            foreach (var t in _active.Targets)
            {
                if (t.Done >= t.Needed || !Matches(enemy.enemyType, t.Alias)) continue;
                t.Done++;
                _active.BestTier = Math.Max(_active.BestTier, ChaosDirector.ActiveTier);
                Announce(_active.Complete ? "Bounty complete! Head back to the Company and type 'bounty claim'." : string.Format("Bounty: {0} {1}/{2}", t.Name, t.Done, t.Needed));
                return;
            }
        }

        private static bool Matches(EnemyType type, string alias)
        {
            if (type == null) return false;
            string display = (type.enemyName ?? "").ToLowerInvariant();
            string asset = (type.name ?? "").ToLowerInvariant();
            // Each '|'-separated alias key is matched as a substring of the lowercased display
            // name or asset name, so "crawler|thumper" matches any name containing either word.
            return alias.Split('|').Any(k => display.Contains(k) || asset.Contains(k));
        }

        private static void Announce(string text)
        {
            if (!ChaosPlugin.BountyChatUpdates.Value) return;
            try { HUDManager.Instance.AddTextToChatOnServer("<color=#d6b34a>" + text + "</color>"); } catch { }
        }

        // ---- board generation ----

        private static readonly (string Alias, string Name, int Worth)[] Pool = new[]
        {
            ("hoarder|hoarding", "Hoarding Bug", 15), ("centipede|snare", "Snare Flea", 20), ("puffer|spore", "Spore Lizard", 20),
            ("blob|hygrodere", "Hygrodere", 30), ("sandspider|bunker", "Bunker Spider", 55), ("crawler|thumper", "Thumper", 70),
            ("masked", "Masked", 80), ("flowerman|bracken", "Bracken", 90), ("nutcracker", "Nutcracker", 100),
        };

        /// <summary>
        /// Shares the director's generator, so drawing a board also advances the director's
        /// sequence.
        /// </summary>
        private static System.Random R { get { return ChaosDirector.Rng; } }
        private static float Rand(float a, float b) { return a + (float)R.NextDouble() * (b - a); }
        /// <summary>
        /// Rounds to the nearest multiple of step and never goes below step: RoundTo(48, 5) gives
        /// 50 and RoundTo(2, 5) gives 5.
        /// </summary>
        private static int RoundTo(float v, int step) { return Math.Max(step, (int)Math.Round(v / step) * step); }

        // Board is built lazily once per trip from the shared chaos RNG.
        private static int _boardTrip = -1;
        private static List<Bounty> Board()
        {
            // The board stays cached for the rest of the trip, including after Take removes jobs.
            if (_board != null && _boardTrip == _trip) return _board;
            _boardTrip = _trip;
            _board = new List<Bounty>();
            float m = ChaosPlugin.BountyRewardMultiplier.Value;
            for (int i = 0; i < ChaosPlugin.BountySmallCount.Value; i++)
            {
                var e = Pool[R.Next(Pool.Length)];
                // Pool entries worth 70 or more need 1 or 2 kills, cheaper ones 2 to 4, because
                // the upper bound of Next is exclusive.
                int n = e.Worth >= 70 ? R.Next(1, 3) : R.Next(2, 5);
                var b = new Bounty { Bundle = false };
                b.Targets.Add(new BountyTarget { Alias = e.Alias, Name = e.Name, Needed = n });
                // Example: Spore Lizard at 20 each, 3 kills, factor 0.8 and multiplier 1 gives 48,
                // which rounds to 50.
                b.Reward = RoundTo(n * e.Worth * Rand(0.7f, 0.9f) * m, 5);
                _board.Add(b);
            }
            for (int i = 0; i < ChaosPlugin.BountyBundleCount.Value; i++)
            {
                var b = new Bounty { Bundle = true };
                float raw = 0f;
                // Ordering by random keys shuffles the pool, so a bundle gets 3 or 4 distinct
                // enemy types.
                foreach (var e in Pool.OrderBy(_ => R.Next()).Take(R.Next(3, 5)))
                {
                    int n = e.Worth >= 70 ? R.Next(1, 3) : R.Next(1, 4);
                    b.Targets.Add(new BountyTarget { Alias = e.Alias, Name = e.Name, Needed = n });
                    raw += n * e.Worth;
                }
                // The floor of 200 applies before the multiplier. Example: raw 2×15 + 20 + 90 =
                // 140, times 1.6 is 224, which rounds to 220.
                b.Reward = RoundTo(Math.Max(raw * Rand(1.5f, 1.8f), 200f) * m, 10);
                _board.Add(b);
            }
            return _board;
        }

        private static bool AtCompany()
        {
            var lvl = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            // A current level that spawns no enemies or scrap counts as the Company.
            return lvl != null && !lvl.spawnEnemiesAndScrap;
        }

        // ---- terminal verbs ----

        internal static string HandleCommand(string[] parts)
        {
            if (!ChaosPlugin.BountyEnabled.Value) return "\nThe contact isn't taking business right now.\n\n";
            if (RoundManager.Instance == null || !RoundManager.Instance.IsServer) return "\nOnly the host can deal with the contact.\n\n";
            string sub = parts.Length > 1 ? parts[1] : "list";
            switch (sub)
            {
                case "take": return Take(parts.Length > 2 ? parts[2] : "");
                case "claim": return Claim();
                case "abandon": return Abandon();
                case "status": return Status();
                default: return BoardText();
            }
        }

        private static string Needs()
        {
            // Null means the player may go ahead; the location check is skipped when the config
            // does not require the Company.
            if (!ChaosPlugin.BountyRequireCompany.Value || AtCompany()) return null;
            return "\"Not here. Route to the Company and we'll talk.\"\n\n";
        }

        private static string BoardText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine("SHADY CONTACT - BOUNTY BOARD");
            sb.AppendLine("\"Indoor targets only. Kills elsewhere don't pay.\"");
            sb.AppendLine();
            if (_active != null) { sb.AppendLine(string.Format("Active: {0} - {1} credits", _active.Describe(true), _active.Reward)); sb.AppendLine(); }
            var board = Board();
            sb.AppendLine("SMALL JOBS");
            // The numbers are positions in the combined board, so bundles continue after the small
            // jobs; these are the numbers Take accepts.
            for (int i = 0; i < board.Count; i++) if (!board[i].Bundle) sb.AppendLine(string.Format(" {0}) {1} - {2} cr", i + 1, board[i].Describe(false), board[i].Reward));
            sb.AppendLine();
            sb.AppendLine("BUNDLE CONTRACTS (big payout)");
            for (int i = 0; i < board.Count; i++) if (board[i].Bundle) sb.AppendLine(string.Format(" {0}) {1} - {2} cr", i + 1, board[i].Describe(false), board[i].Reward));
            sb.AppendLine();
            sb.AppendLine("bounty take <n>  |  bounty status  |  bounty claim  |  bounty abandon");
            // The config fraction is shown as a percent, so 0.1 prints +10%.
            sb.AppendLine(string.Format("Payout rises with the Chaos Moons tier you hunt on (+{0:0}% per tier).", ChaosPlugin.BountyTierBonus.Value * 100f));
            sb.AppendLine();
            return sb.ToString() + "\n";
        }

        private static string Take(string arg)
        {
            string n = Needs(); if (n != null) return "\n" + n;
            if (_active != null) return "\n\"You've already got a job. Finish it or abandon it.\"\n\n";
            var board = Board();
            if (!int.TryParse(arg, out int idx) || idx < 1 || idx > board.Count || board[idx - 1] == null)
                return "\n\"Which one? Type 'bounty take <number>'.\"\n\n";
            // The job leaves the board and the list is rebuilt without it, so every later job's
            // number shifts down by one.
            _active = board[idx - 1];
            board[idx - 1] = null;
            _board = board.Where(b => b != null).ToList();
            return string.Format("\n\"Good. Don't make me regret it.\"\nAccepted: {0}\nReward: {1} credits (before tier bonus)\nKill them inside facilities on any moon, then come back and 'bounty claim'.\n\n", _active.Describe(false), _active.Reward);
        }

        private static string Status()
        {
            if (_active == null) return string.Format("\nNo active bounty.\nCompleted: {0}   Earned: {1} credits\n\n", _completed, _earned);
            return string.Format("\nActive bounty: {0}\nReward: {1} credits{2}\nCompleted: {3}   Earned: {4} credits\n\n", _active.Describe(true), _active.Reward, _active.Complete ? "  (READY TO CLAIM)" : "", _completed, _earned);
        }

        private static string Abandon()
        {
            if (_active == null) return "\nYou don't have a bounty.\n\n";
            // The dropped job does not return to the board, and its progress is lost.
            _active = null;
            return "\n\"Cold feet? No refund on the lost time.\"\nBounty abandoned.\n\n";
        }

        private static string Claim()
        {
            if (_active == null) return "\n\"You've got nothing for me.\"\n\n";
            // Completion is checked before location, so progress can be viewed anywhere.
            if (!_active.Complete) return "\n\"Not done yet.\"\n" + _active.Describe(true) + "\n\n";
            string n = Needs(); if (n != null) return "\n" + n;
            // Example: Reward 220, a bonus of 0.1 per tier and BestTier 3 give 220 × 1.3 = 286.
            int pay = (int)Math.Round(_active.Reward * (1d + ChaosPlugin.BountyTierBonus.Value * _active.BestTier));
            // On failure the job stays active, so the claim can be retried.
            if (!AddCredits(pay)) return "\n\"Something's wrong with the till. Try again.\"\n\n";
            int tier = _active.BestTier;
            _active = null; _completed++; _earned += pay;
            string bonus = tier > 0 ? string.Format(" (includes the Tier {0} hunting bonus)", tier) : "";
            return string.Format("\n\"Pleasure doing business.\"\n+{0} credits{1}\n\n", pay, bonus);
        }

        // Adds to the Terminal's group credits and syncs them to the other players via the
        // terminal's credit sync RPC.
        private static bool AddCredits(int amount)
        {
            try
            {
                var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (term == null) return false;
                // Credits change on the local Terminal first; the server RPC is then called with
                // the new total and the dropship item count read by reflection, or 0 if that field
                // is not found.
                term.groupCredits += amount;
                var rpc = typeof(Terminal).GetMethod("SyncGroupCreditsServerRpc", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                var dropField = typeof(Terminal).GetField("numberOfItemsInDropship", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                int drop = dropField != null ? (int)dropField.GetValue(term) : 0;
                // If the RPC method is not found, only the local total changes and the call still
                // returns true.
                if (rpc != null) rpc.Invoke(term, new object[] { term.groupCredits, drop });
                return true;
            }
            catch (Exception e) { ChaosPlugin.Log.LogError("Bounty payout failed: " + e); return false; }
        }
    }
}
