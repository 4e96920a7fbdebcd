/*
 * Defines a catalogue of scripted enemy-spawn events in five tiers and runs a chosen one as a
 * Unity coroutine. RunEvent waits for the ship to land, may cut power on tier 5, may show a
 * tension indicator, and then yields the event's own script. Each script alternates scaled waits,
 * light-flicker warnings and spawns, and checks Stop after its pauses so it ends when the round
 * does or the day runs late. Spawns go through In and Out into Spawner. Spawner resolves alias
 * strings to enemy types through a per-alias cache and picks vents or outside nodes away from
 * living players. The static _extras counter is shared across a run and is reset by RunEvent.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace ChaosMoons
{
    /// <summary>
    /// One catalogue entry. ShowIndicator uses Tier both as the length of the star bar and as a
    /// colour index, so it only renders properly for tiers 1 to 5.
    /// </summary>
    internal class ChaosEvent
    {
        public int Tier;
        public string Name;
        public string Description;
        public bool UsesOutside;
        /// <summary>
        /// RunEvent invokes Run, and each call builds a new iterator, so the same entry can run
        /// again in a later round.
        /// </summary>
        public Func<IEnumerator> Run;

        public ChaosEvent(int tier, string name, string desc, Func<IEnumerator> run, bool outside = false)
        {
            Tier = tier; Name = name; Description = desc; Run = run; UsesOutside = outside;
        }
    }

    internal static class Events
    {
        /// <summary>
        /// There are fourteen entries: two in tier 1 and three in each higher tier. Each method
        /// group converts to Func&lt;IEnumerator&gt;.
        /// </summary>
        public static readonly System.Collections.Generic.List<ChaosEvent> All =
            new System.Collections.Generic.List<ChaosEvent>
        {
            // Tier 1
            new ChaosEvent(1, "Stirring Vents", "one small thing crawls out of a vent",
                StirringVents),
            new ChaosEvent(1, "Faulty Wiring", "lights flicker; a spore lizard wanders in",
                FaultyWiring),

            // Tier 2
            new ChaosEvent(2, "Brownout", "breaker trips mid-run, a snare flea in the dark",
                Brownout),
            new ChaosEvent(2, "Crowded Vents", "two small waves of minor critters",
                CrowdedVents),
            new ChaosEvent(2, "Hawk Patrol", "baboon hawks roam outside",
                HawkPatrol, outside: true),

            // Tier 3
            new ChaosEvent(3, "Hunters In The Walls", "a bracken, then a pair of hoarding bugs",
                HuntersInTheWalls),
            new ChaosEvent(3, "Blackout Hunt", "breaker trips, spider and fleas follow",
                BlackoutHunt),
            new ChaosEvent(3, "Hungry Pack", "an eyeless dog outside, trouble inside",
                HungryPack, outside: true),

            // Tier 4
            new ChaosEvent(4, "Heavy Footsteps", "a thumper, then a nutcracker",
                HeavyFootsteps),
            new ChaosEvent(4, "Twisted Ensemble", "bracken, blackout, then a spider",
                TwistedEnsemble),
            new ChaosEvent(4, "Jester's Invitation", "long warning, then a jester",
                JestersInvitation),

            // Tier 5
            new ChaosEvent(5, "Apex Hunt", "three telegraphed waves of heavy hitters",
                ApexHunt),
            new ChaosEvent(5, "Coil Symphony", "blackout, then three coil-heads",
                CoilSymphony),
            new ChaosEvent(5, "The Gauntlet", "bracken, thumper, nutcracker, jester in turn",
                Gauntlet)
        };

        // ---------- enemy names (aliases separated by '|') ----------
        private const string Hoarder = "hoarder|hoarding";
        /// <summary>
        /// FindEnemy splits each alias string on '|' and matches each piece as a substring of the
        /// lowercased enemy names. Keys must therefore stay lowercase. The whole string is also the
        /// cache key.
        /// </summary>
        private const string Snare = "centipede|snare";
        private const string Puffer = "puffer|spore";
        private const string Blob = "blob|hygrodere";
        private const string Spider = "sandspider|bunker";
        private const string Bracken = "flowerman|bracken";
        private const string Thumper = "crawler|thumper";
        private const string Nutcracker = "nutcracker";
        private const string Jester = "jester";
        private const string CoilHead = "springman|coil|spring";
        private const string Hawk = "baboon";
        private const string Dog = "mouthdog|dog";

        /// <summary>
        /// Counts companion spawns added by In during the current run, capped at 4. It is static,
        /// so concurrent runs share it.
        /// </summary>
        private static int _extras;
        private static Random R => ChaosDirector.Rng;
        /// <summary>
        /// Uniform float in [a, b). For example, Rand(60, 100) with NextDouble 0.25 gives 70.
        /// </summary>
        private static float Rand(float a, float b) => a + (float)R.NextDouble() * (b - a);

        // ------------------------------------------------------------------
        public static IEnumerator RunEvent(ChaosEvent ev)
        {
            // Polls once per second for up to 180 iterations, about three minutes, and gives up if
            // the round never becomes active.
            for (float waited = 0; !Active && waited < 180; waited++)
                yield return new WaitForSeconds(1);
            if (!Active) yield break;

            _extras = 0;

            // Tier 5 only: with probability NightmareDarkStartChance, the power is cut two seconds
            // in, before the indicator and before the event script starts.
            if (ev.Tier == 5 && R.NextDouble() < ChaosPlugin.NightmareDarkStartChance.Value)
            {
                yield return new WaitForSeconds(2f);
                if (Active) PowerOff();
            }

            if (ChaosPlugin.ShowIndicator.Value)
            {
                // The six-second delay can outlast the round, so Active is rechecked before
                // anything is shown.
                yield return new WaitForSeconds(6f);
                if (!Active) yield break;
                ShowIndicator(ev);
            }

            // Yielding the nested IEnumerator makes RunEvent finish only when the event script
            // itself finishes.
            yield return ev.Run();
        }

        private static void ShowIndicator(ChaosEvent ev)
        {
            try
            {
                // For tier 3 this gives "***--". A tier above 5 gives a negative count here, and a
                // tier below 1 breaks the colour lookup; the catch turns either into a warning.
                string bar = new string('*', ev.Tier) + new string('-', 5 - ev.Tier);
                string namePart = ChaosPlugin.IndicatorShowsEventName.Value ? " - " + ev.Name : "";
                string[] colours = { "#9fd6a0", "#e6e68a", "#f0b45a", "#e87a4a", "#e03a3a" };
                string msg = "Tension: " + bar + namePart;

                // The chat route goes out from the server with a colour tag per tier. The other
                // branch only shows a tip on this machine's HUD.
                if (ChaosPlugin.IndicatorForEveryone.Value)
                    HUDManager.Instance.AddTextToChatOnServer(
                        "<color=" + colours[ev.Tier - 1] + ">" + msg + "</color>" , -1);
                else
                    HUDManager.Instance.DisplayTip("Tension", bar + namePart);
            }
            catch (Exception e)
            {
                ChaosPlugin.Log.LogWarning($"Indicator failed: {e.Message}");
            }
        }

        // ---------- helpers ----------
        private static bool Active => StartOfRound.Instance != null
            && StartOfRound.Instance.shipHasLanded
            && !StartOfRound.Instance.shipIsLeaving
            && !StartOfRound.Instance.inShipPhase;

        /// <summary>
        /// Active requires the ship to be landed, not leaving and not in ship phase. Stop also ends
        /// scripts once normalizedTimeOfDay passes 0.82, even while the ship is still down.
        /// </summary>
        private static bool Stop => !Active
            || (TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay > 0.82f);

        /// <summary>
        /// The duration is scaled by SpawnDelayMultiplier, floored at 0.1. Wait(20) with a
        /// multiplier of 1.5 lasts 30 s, and a multiplier of 0 still gives 2 s. It polls every 0.5
        /// s and returns early without notice when Stop turns true, so callers recheck Stop
        /// afterwards.
        /// </summary>
        private static IEnumerator Wait(float seconds)
        {
            float end = Time.time + seconds * Mathf.Max(0.1f,
                ChaosPlugin.SpawnDelayMultiplier.Value);
            while (Time.time < end && !Stop)
                yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Each flicker is followed by 1.5 s, and then a final 2.5 s, so Telegraph(3) takes 7 s. It
        /// is not scaled by the delay multiplier and does not check Stop.
        /// </summary>
        private static IEnumerator Telegraph(int flickers = 1)
        {
            for (int i = 0; i < flickers; i++)
            {
                Flicker();
                yield return new WaitForSeconds(1.5f);
            }
            yield return new WaitForSeconds(2.5f);
        }

        private static void Flicker()
        {
            // Exceptions are swallowed so a failed flicker never aborts the event script.
            try { RoundManager.Instance.FlickerLights(false, false); }
            catch { /* cosmetic only */ }
        }

        private static void PowerOff()
        {
            try
            {
                // The breaker switches are turned off so the box shows the outage, then power is
                // cut. With no box in the level, power is still cut.
                var box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                if (box != null) box.SetSwitchesOff();
                RoundManager.Instance.SwitchPower(false);
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning($"PowerOff failed: {e.Message}"); }
        }

        /// <summary>
        /// The configured delay is jittered by 0.8 to 1.25. For example, 200 gives 160 to 250 s,
        /// and Wait then applies the spawn multiplier on top.
        /// </summary>
        private static float NightmareBlackoutWait() =>
            ChaosPlugin.NightmareBlackoutDelay.Value * Rand(0.8f, 1.25f);

        /// <summary>
        /// Tiers 1 and 2 get the four minor enemies. Tier 3 adds spider, tier 4 adds thumper, and
        /// tier 5 adds three more, for nine in all.
        /// </summary>
        private static string[] CompanionPool(int tier)
        {
            var list = new System.Collections.Generic.List<string>
                { Hoarder, Snare, Puffer, Blob };
            if (tier >= 3) list.Add(Spider);
            if (tier >= 4) list.Add(Thumper);
            if (tier >= 5) { list.Add(Bracken); list.Add(Nutcracker); list.Add(CoilHead); }
            return list.ToArray();
        }

        private static void In(params string[] options)
        {
            // One alias is picked uniformly. If the spawn fails and returns null, no companion is
            // rolled.
            string chosen = options[R.Next(options.Length)];
            var spot = Spawner.SpawnInside(chosen);
            if (spot == null) return;

            // There are at most four companions per run. The pool uses ChaosDirector.ActiveTier
            // rather than the event's tier. It excludes the chosen alias by string equality, and
            // the companion spawns at the same vent.
            if (_extras < 4 && R.NextDouble() < ChaosPlugin.ExtraMobChance.Value)
            {
                string[] pool = CompanionPool(ChaosDirector.ActiveTier)
                    .Where(a => a != chosen).ToArray();
                if (pool.Length > 0)
                {
                    // The counter rises before the companion spawn, whose result is ignored, so a
                    // failed companion still uses up one of the four.
                    _extras++;
                    Spawner.SpawnInside(pool[R.Next(pool.Length)], spot);
                }
            }
        }

        /// <summary>
        /// The spawn result is discarded; a failed outside spawn is silent here.
        /// </summary>
        private static void Out(string alias) => Spawner.SpawnOutside(alias);

        // ------------------------------------------------------------------
        // TIER 1
        private static IEnumerator StirringVents()
        {
            // Waits 60 to 100 s, gives one flicker, then spawns either a hoarding bug or a snare
            // flea.
            yield return Wait(Rand(60f, 100f));
            if (Stop) yield break;
            yield return Telegraph();
            if (Stop) yield break;
            In(Hoarder, Snare);
        }

        private static IEnumerator FaultyWiring()
        {
            // Five flicker rounds, each 45 to 80 s apart. Only on the third round (i == 2) does a
            // spore lizard follow, 4 s after the flicker.
            for (int i = 0; i < 5; i++)
            {
                yield return Wait(Rand(45f, 80f));
                if (Stop) yield break;
                Flicker();
                if (i == 2)
                {
                    yield return new WaitForSeconds(4f);
                    if (Stop) yield break;
                    In(Puffer);
                }
            }
        }

        // ------------------------------------------------------------------
        // TIER 2
        private static IEnumerator Brownout()
        {
            yield return Wait(Rand(100f, 160f));
            if (Stop) yield break;
            // Two flickers, then power off. The flea comes 20 scaled seconds into the dark.
            yield return Telegraph(2);
            if (Stop) yield break;
            PowerOff();
            yield return Wait(20f);
            if (Stop) yield break;
            In(Snare);
        }

        private static IEnumerator CrowdedVents()
        {
            yield return Wait(Rand(60f, 90f));
            if (Stop) yield break;
            yield return Telegraph();
            if (Stop) yield break;
            // Each In picks independently, so a wave can contain duplicates. There are four minor
            // spawns over two waves, plus any companions.
            In(Hoarder, Snare, Puffer, Blob);
            In(Hoarder, Snare, Puffer, Blob);
            yield return Wait(Rand(100f, 140f));
            if (Stop) yield break;
            yield return Telegraph();
            if (Stop) yield break;
            In(Hoarder, Snare, Puffer, Blob);
            In(Hoarder, Snare, Puffer, Blob);
        }

        private static IEnumerator HawkPatrol()
        {
            yield return Wait(Rand(30f, 60f));
            if (Stop) yield break;
            // Both hawks spawn without a telegraph, each at its own outside node.
            Out(Hawk);
            Out(Hawk);
        }

        // ------------------------------------------------------------------
        // TIER 3
        private static IEnumerator HuntersInTheWalls()
        {
            yield return Wait(Rand(90f, 120f));
            if (Stop) yield break;
            yield return Telegraph(2);
            if (Stop) yield break;
            // The bracken comes first, then a second telegraphed wave of two hoarding bugs 90 to
            // 120 s later.
            In(Bracken);
            yield return Wait(Rand(90f, 120f));
            if (Stop) yield break;
            yield return Telegraph();
            if (Stop) yield break;
            In(Hoarder);
            In(Hoarder);
        }

        private static IEnumerator BlackoutHunt()
        {
            yield return Wait(Rand(90f, 140f));
            if (Stop) yield break;
            yield return Telegraph(2);
            if (Stop) yield break;
            // Power goes off before the spider, which arrives after 12 scaled seconds. Two fleas
            // follow 45 s later.
            PowerOff();
            yield return Wait(12f);
            if (Stop) yield break;
            In(Spider);
            yield return Wait(45f);
            if (Stop) yield break;
            In(Snare);
            In(Snare);
        }

        private static IEnumerator HungryPack()
        {
            yield return Wait(Rand(40f, 70f));
            if (Stop) yield break;
            // The dog spawns outside with no warning; the inside wave later gets one flicker.
            Out(Dog);
            yield return Wait(Rand(60f, 90f));
            if (Stop) yield break;
            yield return Telegraph();
            if (Stop) yield break;
            In(Puffer);
            In(Hoarder);
        }

        // ------------------------------------------------------------------
        // TIER 4
        private static IEnumerator HeavyFootsteps()
        {
            yield return Wait(Rand(80f, 110f));
            if (Stop) yield break;
            yield return Telegraph(2);
            if (Stop) yield break;
            // Two separate telegraphed waves: a thumper, then a nutcracker 70 to 100 s later.
            In(Thumper);
            yield return Wait(Rand(70f, 100f));
            if (Stop) yield break;
            yield return Telegraph(2);
            if (Stop) yield break;
            In(Nutcracker);
        }

        private static IEnumerator TwistedEnsemble()
        {
            yield return Wait(Rand(70f, 100f));
            if (Stop) yield break;
            yield return Telegraph(2);
            if (Stop) yield break;
            In(Bracken);
            yield return Wait(75f);
            if (Stop) yield break;
            // A lone flicker and a fixed, unscaled 3 s pause precede the blackout. The spider
            // follows 20 scaled seconds later.
            Flicker();
            yield return new WaitForSeconds(3f);
            if (Stop) yield break;
            PowerOff();
            yield return Wait(20f);
            if (Stop) yield break;
            In(Spider);
        }

        private static IEnumerator JestersInvitation()
        {
            yield return Wait(Rand(100f, 150f));
            if (Stop) yield break;
            // Four flickers make an 8.5 s warning before the jester. A flea follows 40 s later.
            yield return Telegraph(4);
            if (Stop) yield break;
            In(Jester);
            yield return Wait(40f);
            if (Stop) yield break;
            In(Snare);
        }

        // ------------------------------------------------------------------
        // TIER 5
        private static IEnumerator ApexHunt()
        {
            // Three waves of two heavy enemies, each behind a three-flicker warning. Only the
            // first wave is preceded by a blackout.
            yield return Wait(NightmareBlackoutWait());
            if (Stop) yield break;
            yield return Telegraph(3);
            if (Stop) yield break;
            PowerOff();
            yield return Wait(10f);
            if (Stop) yield break;
            In(Bracken);
            In(Thumper);
            yield return Wait(Rand(80f, 110f));
            if (Stop) yield break;
            yield return Telegraph(3);
            if (Stop) yield break;
            In(Jester);
            In(CoilHead);
            yield return Wait(Rand(80f, 110f));
            if (Stop) yield break;
            yield return Telegraph(3);
            if (Stop) yield break;
            In(Nutcracker);
            In(Spider);
        }

        private static IEnumerator CoilSymphony()
        {
            // Starts sooner than the other tier 5 events, at 0.8 times the nightmare wait. Three
            // coil-heads follow 12 s apart, and the last wait only delays the end of the script.
            yield return Wait(NightmareBlackoutWait() * 0.8f);
            if (Stop) yield break;
            yield return Telegraph(3);
            if (Stop) yield break;
            PowerOff();
            yield return Wait(10f);
            if (Stop) yield break;
            for (int i = 0; i < 3; i++)
            {
                In(CoilHead);
                yield return Wait(12f);
                if (Stop) yield break;
            }
        }

        private static IEnumerator Gauntlet()
        {
            yield return Wait(NightmareBlackoutWait());
            if (Stop) yield break;
            yield return Telegraph(3);
            if (Stop) yield break;
            PowerOff();

            // Each enemy waits 45 to 65 s plus a 7 s telegraph, so the four spawns span roughly
            // three to five minutes at a multiplier of 1.
            string[] names = { Bracken, Thumper, Nutcracker, Jester };
            foreach (var enemy in names)
            {
                yield return Wait(Rand(45f, 65f));
                if (Stop) yield break;
                yield return Telegraph(3);
                if (Stop) yield break;
                In(enemy);
            }
        }
    }

    /// <summary>
    /// Turns alias strings into spawned enemies, inside at vents or outside at AI nodes.
    /// </summary>
    internal static class Spawner
    {
        /// <summary>
        /// Cached results, nulls included, are keyed only by alias. Without clearing, a lookup made
        /// on one level carries over to the next.
        /// </summary>
        internal static void ClearCache() => Cache.Clear();

        private static readonly System.Collections.Generic.Dictionary<string, EnemyType> Cache =
            new System.Collections.Generic.Dictionary<string, EnemyType>();

        private static EnemyType FindEnemy(string aliases)
        {
            // A cached null is returned too, so a missing enemy is searched for and warned about
            // only once until ClearCache.
            if (Cache.TryGetValue(aliases, out var cached)) return cached;

            string[] keys = aliases.Split('|');
            EnemyType found = null;
            var lvl = RoundManager.Instance.currentLevel;

            // The current level's inside, outside and daytime lists are searched in that order,
            // and the first match wins. After that, every loaded EnemyType asset is searched.
            foreach (var pool in new[] { lvl.Enemies, lvl.OutsideEnemies, lvl.DaytimeEnemies })
            {
                if (pool == null) continue;
                var hit = pool.FirstOrDefault(e => Matches(e.enemyType, keys));
                if (hit != null) { found = hit.enemyType; break; }
            }

            if (found == null)
                found = Resources.FindObjectsOfTypeAll<EnemyType>()
                    .FirstOrDefault(t => Matches(t, keys));

            if (found == null)
                ChaosPlugin.Log.LogWarning($"Enemy not found for '{aliases}', skipping spawn.");

            Cache[aliases] = found;
            return found;
        }

        /// <summary>
        /// Types without a prefab never match. Matching is by substring, so "dog" hits any name
        /// containing it.
        /// </summary>
        private static bool Matches(EnemyType t, string[] keys)
        {
            if (t == null || t.enemyPrefab == null) return false;
            string n = (t.enemyName ?? "").ToLowerInvariant();
            string o = (t.name ?? "").ToLowerInvariant();
            return keys.Any(k => n.Contains(k) || o.Contains(k));
        }

        /// <summary>
        /// Only players who are controlled and alive count toward spawn distance.
        /// </summary>
        private static System.Collections.Generic.List<Vector3> LivingPlayerPositions()
        {
            var list = new System.Collections.Generic.List<Vector3>();
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead)
                    list.Add(p.transform.position);
            return list;
        }

        private static float DistanceToPlayers(System.Collections.Generic.List<Vector3> players,
                                               Vector3 pos)
        {
            // With no living players, every position scores 999, so all vents count as far unless
            // MinSpawnDistance exceeds that.
            if (players.Count == 0) return 999f;
            return players.Min(p => Vector3.Distance(p, pos));
        }

        /// <summary>
        /// Returns the vent floor node used, or null when nothing was spawned. When at is given, as
        /// for companions, scoring is skipped and that spot is reused.
        /// </summary>
        internal static Transform SpawnInside(string alias, Transform at = null)
        {
            var enemy = FindEnemy(alias);
            var vents = RoundManager.Instance.allEnemyVents;
            if (enemy == null || vents == null || vents.Length == 0) return null;

            Transform spot = at;
            if (spot == null)
            {
                var players = LivingPlayerPositions();
                var scored = vents
                    .Where(v => v != null && v.floorNode != null)
                    .Select(v => new { v, d = DistanceToPlayers(players, v.floorNode.position) })
                    .ToList();
                if (scored.Count == 0) return null;

                // prefer vents comfortably away from the crew; fall back to farthest
                var far = scored.Where(s2 => s2.d >= ChaosPlugin.MinSpawnDistance.Value).ToList();
                spot = far.Count > 0
                    ? far[ChaosDirector.Rng.Next(far.Count)].v.floorNode
                    : scored.OrderByDescending(s2 => s2.d).First().v.floorNode;
            }

            // The enemy faces the node's yaw.
            RoundManager.Instance.SpawnEnemyGameObject(
                spot.position, spot.eulerAngles.y, -1, enemy);
            return spot;
        }

        /// <summary>
        /// Unlike the inside path, the fallback when no node is far enough is a random node, not
        /// the farthest.
        /// </summary>
        internal static bool SpawnOutside(string alias)
        {
            var enemy = FindEnemy(alias);
            var nodes = RoundManager.Instance.outsideAINodes;
            if (enemy == null || nodes == null || nodes.Length == 0) return false;

            var players = LivingPlayerPositions();
            var live = nodes.Where(n => n != null).ToList();
            if (live.Count == 0) return false;

            var far = live.Where(n =>
                DistanceToPlayers(players, n.transform.position)
                    >= ChaosPlugin.MinSpawnDistance.Value).ToList();
            GameObject node = far.Count > 0
                ? far[ChaosDirector.Rng.Next(far.Count)]
                : live[ChaosDirector.Rng.Next(live.Count)];

            // snap onto the NavMesh so hawks/dogs land somewhere pathable
            Vector3 pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(
                node.transform.position, 8f);
            RoundManager.Instance.SpawnEnemyGameObject(pos, 0f, -1, enemy);
            return true;
        }
    }
}
