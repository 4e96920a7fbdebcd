/*
 * Runs tiered enemy events during a landed round and does the spawning. RunEvent waits for the
 * ship to land, resets the per-event spawn counters, may roll a dark start on tiers 5 and 6, and
 * can show the tension bar. It then yields to the event's coroutine from the All list. Each
 * coroutine mixes waits scaled by player count, light-flicker warnings, blackouts and spawn calls,
 * and checks Stop after almost every pause, so it ends once the round closes or the day passes
 * 0.82. In and Out pass enemy aliases to Spawner, which resolves them to EnemyType assets through
 * a cache and picks vents or outside nodes away from living players.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChaosMoons
{
    /// <summary>
    /// Event patterns, grouped by tier 1-6. Each event waits, warns with light flickers
    /// (Telegraph), and then spawns its wave. Higher tiers bring heavier enemies, more
    /// blackouts and shorter gaps. Every step stops once the round is no longer active
    /// or the day is nearly over (see Stop).
    /// </summary>
    internal static class Events
    {
        // Aliases matched against the enemy type names, separated by '|'.
        const string Hoarder = "hoarder|hoarding";
        const string Snare = "centipede|snare";
        const string Puffer = "puffer|spore";
        const string Blob = "blob|hygrodere";
        const string Spider = "sandspider|bunker";
        const string Bracken = "flowerman|bracken";
        const string Thumper = "crawler|thumper";
        const string Nutcracker = "nutcracker";
        const string Jester = "jester";
        const string CoilHead = "springman|coil|spring";
        const string Hawk = "baboon";
        const string Dog = "mouthdog|dog";

        /// <summary>
        /// Per-event counters. _extras counts companions added by In, and _spawned counts every
        /// inside spawn that succeeded, companions included. RunEvent zeroes both before each
        /// event, and JesterBlocked and the companion cap read them.
        /// </summary>
        static int _extras;
        static int _spawned;

        /// <summary>
        /// Every roll in this class and in Spawner draws from the same ChaosDirector.Rng generator.
        /// </summary>
        static System.Random R => ChaosDirector.Rng;
        /// <summary>
        /// Gives a uniform float in [a, b). For example, Rand(60, 100) with NextDouble 0.25 gives
        /// 70.
        /// </summary>
        static float Rand(float a, float b) => a + (float)R.NextDouble() * (b - a);

        /// <summary>Runs one event:
        ///  - waits up to 180 seconds for the ship to land,
        ///  - on tier 5 and 6 may cut the power right at the start,
        ///  - optionally shows the tension indicator,
        ///  - then runs the event itself.</summary>
        public static IEnumerator RunEvent(ChaosEvent ev)
        {
            // Polls once a second while the ship has not landed. After 180 polls it gives up, and
            // the check below ends the event without running it.
            for (float waited = 0f; !Active && waited < 180f; waited++)
                yield return new WaitForSeconds(1f);
            if (!Active) yield break;
            // Reset here so the companion cap and the Jester gate count only this event's spawns.
            _extras = 0; _spawned = 0;
            // The dark-start chance comes from config: the merciless value for tier 6 and above,
            // the nightmare value for tier 5, and none below. A roll under it cuts power 2 seconds
            // in, after Active is checked again because the round may have ended during the pause.
            float dark = ev.Tier >= 6 ? ChaosPlugin.MercilessDarkStartChance.Value
                       : ev.Tier == 5 ? ChaosPlugin.NightmareDarkStartChance.Value : 0f;
            if (dark > 0f && R.NextDouble() < dark)
            {
                yield return new WaitForSeconds(2f);
                if (Active) PowerOff();
            }

            if (ChaosPlugin.ShowIndicator.Value)
            {
                // The indicator appears 6 seconds later, or 8 after a dark start. The event is
                // dropped if the round ended in the meantime.
                yield return new WaitForSeconds(6f);
                if (!Active) yield break;
                ShowIndicator(ev);
            }
            // Because the event's coroutine is yielded here, RunEvent finishes only when that
            // event does.
            yield return ev.Run();
        }

        // Shows the tier as a six-character star bar, optionally with the event name.
        static void ShowIndicator(ChaosEvent ev)
        {
            try
            {
                // Tier 3 gives "***---" and picks colours[2]. A tier outside 1-6 throws here or at
                // the colour index, and the catch turns that into a logged warning.
                string stars = new string('*', ev.Tier) + new string('-', ChaosPlugin.MaxTier - ev.Tier);
                string hint = ChaosPlugin.IndicatorShowsEventName.Value ? " - " + ev.Name : "";
                string[] colours = { "#9fd6a0", "#e6e68a", "#f0b45a", "#e87a4a", "#e03a3a", "#c726a0" };
                string line = "Tension: " + stars + hint;
                // With the everyone option, the coloured line goes out through server chat.
                // Otherwise it is a local tip popup showing the plain bar.
                if (ChaosPlugin.IndicatorForEveryone.Value)
                    HUDManager.Instance.AddTextToChatOnServer($"<color={colours[ev.Tier - 1]}>{line}</color>", -1);
                else
                    HUDManager.Instance.DisplayTip("Tension", stars + hint, false, false, "LC_Tip1");
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Indicator failed: " + e.Message); }
        }

        /// <summary>
        /// True only while the ship is down and neither leaving nor in the ship phase. A missing
        /// StartOfRound counts as inactive.
        /// </summary>
        internal static bool Active =>
            StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded
                                          && !StartOfRound.Instance.shipIsLeaving
                                          && !StartOfRound.Instance.inShipPhase;

        /// <summary>
        /// Event steps end once Active is false or, when TimeOfDay exists, once the normalised day
        /// passes 0.82.
        /// </summary>
        internal static bool Stop => !Active || (TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay > 0.82f);

        // Pause that ends early on Stop; larger teams get shorter waits.
        static IEnumerator Wait(float seconds)
        {
            // Player scale is floored at 0.3 before the square root. With scale 4, Wait(60) lasts
            // 60 / 2 = 30 seconds; with scale 0.3 it lasts about 60 / 0.548, roughly 110 seconds.
            float scale = Mathf.Sqrt(Mathf.Max(0.3f, ChaosDirector.PlayerScale()));
            // The config multiplier is floored at 0.1. The loop polls every half second, so a
            // pause can run up to 0.5 seconds long, and it ends early once Stop turns true.
            float end = Time.time + seconds * Mathf.Max(0.1f, ChaosPlugin.SpawnDelayMultiplier.Value) / scale;
            while (Time.time < end && !Stop) yield return new WaitForSeconds(0.5f);
        }

        // Warning: flickers the lights so players can get ready.
        static IEnumerator Telegraph(int flickers = 1)
        {
            // Each flicker is followed by 1.5 seconds, then 2.5 more, so Telegraph(3) takes 7
            // seconds. Stop is not checked inside; callers check right after.
            for (int i = 0; i < flickers; i++) { Flicker(); yield return new WaitForSeconds(1.5f); }
            yield return new WaitForSeconds(2.5f);
        }

        static void Flicker()
        {
            // Any exception from the flicker is swallowed, so a failed warning does not end the
            // event.
            try { RoundManager.Instance.FlickerLights(); } catch { /* non-critical */ }
        }

        // Trips the breaker box if there is one, then switches the power off.
        static void PowerOff()
        {
            // Counted before the try, so a blackout is tallied even if switching the power throws.
            ChaosDirector.Blackouts++;
            try
            {
                var box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                // The breaker's switches are set off only when a box exists; the power switch call
                // runs either way.
                if (box != null) box.SetSwitchesOff();
                RoundManager.Instance.SwitchPower(false);
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("PowerOff failed: " + e.Message); }
        }

        /// <summary>
        /// Config delay times a random 0.8-1.25. A delay of 100 gives 80 to 125 seconds, which Wait
        /// then scales by player count.
        /// </summary>
        static float NightmareBlackoutWait() => ChaosPlugin.NightmareBlackoutDelay.Value * Rand(0.8f, 1.25f);

        // Enemies that may join a spawn as an extra, widening with the tier.
        static string[] CompanionPool(int tier)
        {
            // Tiers 1-2 give these four aliases. Tier 3 adds the spider (five), tier 4 the thumper
            // (six), and tier 5 and up three more (nine). The Jester is never in this pool.
            var pool = new List<string> { Hoarder, Snare, Puffer, Blob };
            if (tier >= 3) pool.Add(Spider);
            if (tier >= 4) pool.Add(Thumper);
            if (tier >= 5) { pool.Add(Bracken); pool.Add(Nutcracker); pool.Add(CoilHead); }
            return pool.ToArray();
        }

        // No Jester until enough other spawns happened on the higher tiers.
        static bool JesterBlocked =>
            ChaosDirector.ActiveTier >= ChaosPlugin.JesterBlockMinTier.Value && _spawned < ChaosPlugin.JesterFreeSpawns.Value;

        // Spawns one of the options inside; may add a companion at the same vent.
        static void In(params string[] options)
        {
            // Picks one of the given options at random; with a single option it is always that
            // one.
            string chosen = options[R.Next(options.Length)];
            // The Jester becomes a thumper while the active tier is at or above the configured
            // minimum and this event has had fewer spawns than the configured free count. Every
            // earlier successful inside spawn in the event counts toward that number.
            if (chosen == Jester && JesterBlocked) chosen = Thumper;
            var at = Spawner.SpawnInside(chosen);
            // A failed primary spawn adds no companion and changes no counter.
            if (at == null) return;
            _spawned++;
            float scale = ChaosDirector.PlayerScale();
            // Caps companions per event at 4 below tier 6 and 6 at tier 6, times player scale,
            // rounded, with a minimum of 1. Tier 4 at scale 1.5 gives 6; tier 6 at scale 0.4 gives
            // round(2.4) = 2.
            int maxExtras = Mathf.Max(1, Mathf.RoundToInt((ChaosDirector.ActiveTier >= 6 ? 6 : 4) * scale));
            // The chance is the config extra chance, plus 0.15 on tier 6, times player scale,
            // clamped to 0-1. A chance of 0.2 on tier 6 with scale 2 gives 0.7.
            float chance = Mathf.Clamp01((ChaosPlugin.ExtraMobChance.Value + (ChaosDirector.ActiveTier >= 6 ? 0.15f : 0f)) * scale);
            if (_extras < maxExtras && R.NextDouble() < chance)
            {
                // The companion excludes the alias just spawned and is placed at the vent node
                // returned above, so both appear together.
                var pool = CompanionPool(ChaosDirector.ActiveTier).Where(a => a != chosen).ToArray();
                if (pool.Length != 0)
                {
                    _extras++;
                    // Companions also count toward _spawned, so they help lift the Jester gate.
                    _spawned++;
                    Spawner.SpawnInside(pool[R.Next(pool.Length)], at);
                }
            }
        }

        /// <summary>
        /// The result is ignored and neither counter changes, so outside spawns never lift the
        /// Jester gate or use up the companion cap.
        /// </summary>
        static void Out(string alias) => Spawner.SpawnOutside(alias);

        // Tier 1-2: small critters, single flickers.
        static IEnumerator StirringVents()
        { yield return Wait(Rand(60, 100)); if (Stop) yield break;
          // Most event steps follow this shape: a scaled wait, a Stop check, a warning, another
          // Stop check, then spawns.
          yield return Telegraph();            if (Stop) yield break;
          In(Hoarder, Snare); }

        static IEnumerator FaultyWiring()
        { for (int i = 0; i < 5; i++) { yield return Wait(Rand(45, 80)); if (Stop) yield break;
                                            Flicker();
                                            if (i == 2) { yield return new WaitForSeconds(4); if (Stop) yield break; In(Puffer); } } }

        static IEnumerator Brownout()
        { yield return Wait(Rand(100, 160)); if (Stop) yield break;
          yield return Telegraph(2);            if (Stop) yield break;
          // Power is cut right after the two-flicker warning, and the snare comes 20 scaled
          // seconds later.
          PowerOff();
          yield return Wait(20);          if (Stop) yield break;
          In(Snare); }

        static IEnumerator CrowdedVents()
        { yield return Wait(Rand(60, 90)); if (Stop) yield break;
          yield return Telegraph();          if (Stop) yield break;
          // Each In call picks independently, so a wave can repeat the same critter, and each call
          // may bring its own companion.
          In(Hoarder, Snare, Puffer, Blob); In(Hoarder, Snare, Puffer, Blob);
          yield return Wait(Rand(100, 140)); if (Stop) yield break;
          yield return Telegraph();          if (Stop) yield break;
          In(Hoarder, Snare, Puffer, Blob); In(Hoarder, Snare, Puffer, Blob); }

        // Outside mobs.
        static IEnumerator HawkPatrol()
        { yield return Wait(Rand(30, 60)); if (Stop) yield break;
          // No warning precedes these two hawk spawns, and each one picks its own node.
          Out(Hawk); Out(Hawk); }

        static IEnumerator HuntersInTheWalls()
        { yield return Wait(Rand(90, 120)); if (Stop) yield break;
          yield return Telegraph(2);          if (Stop) yield break;
          In(Bracken);
          yield return Wait(Rand(90, 120));       if (Stop) yield break;
          yield return Telegraph(1);                if (Stop) yield break;
          In(Hoarder); In(Hoarder); }

        static IEnumerator BlackoutHunt()
        { yield return Wait(Rand(90, 140)); if (Stop) yield break;
          yield return Telegraph(2);                 if (Stop) yield break;
          // Blackout first, then a spider 12 scaled seconds later and two snares 45 scaled seconds
          // after that.
          PowerOff();
          yield return Wait(12);              if (Stop) yield break;
          In(Spider);
          yield return Wait(45);              if (Stop) yield break;
          In(Snare); In(Snare); }

        static IEnumerator HungryPack()
        { yield return Wait(Rand(40, 70)); if (Stop) yield break;
          // The dog spawns outside with no warning; the inside pair gets a single flicker.
          Out(Dog);
          yield return Wait(Rand(60, 90));    if (Stop) yield break;
          yield return Telegraph();               if (Stop) yield break;
          In(Puffer); In(Hoarder); }

        // Tier 4: heavier enemies.
        static IEnumerator HeavyFootsteps()
        { yield return Wait(Rand(80, 110)); if (Stop) yield break;
          yield return Telegraph(2);           if (Stop) yield break;
          In(Thumper);
          yield return Wait(Rand(70, 100)); if (Stop) yield break;
          yield return Telegraph(2);           if (Stop) yield break;
          In(Nutcracker); }

        static IEnumerator TwistedEnsemble()
        { yield return Wait(Rand(70, 100)); if (Stop) yield break;
          yield return Telegraph(2);           if (Stop) yield break;
          In(Bracken);
          yield return Wait(75);         if (Stop) yield break;
          Flicker();
          // The flicker gives 3 unscaled seconds of warning before the power goes out.
          yield return new WaitForSeconds(3); if (Stop) yield break;
          PowerOff();
          yield return Wait(20);              if (Stop) yield break;
          In(Spider); }

        static IEnumerator JestersInvitation()
        { yield return Wait(Rand(70, 100)); if (Stop) yield break;
          yield return Telegraph();               if (Stop) yield break;
          In(Hoarder, Snare);
          yield return Wait(Rand(25, 40));    if (Stop) yield break;
          In(Puffer, Blob);
          yield return Wait(Rand(50, 70));     if (Stop) yield break;
          yield return Telegraph(4);               if (Stop) yield break;   // longer warning before the jester
          // Goes through the Jester gate in In, so this may spawn a thumper instead.
          In(Jester);
          yield return Wait(40);              if (Stop) yield break;
          In(Snare); }

        // Tier 5: blackout first, then telegraphed waves of heavy hitters.
        static IEnumerator ApexHunt()
        { yield return Wait(NightmareBlackoutWait()); if (Stop) yield break;
          // Tier 5 events open with the jittered blackout delay and a three-flicker warning, so
          // power drops about 7 seconds after the wait ends.
          yield return Telegraph(3);           if (Stop) yield break;
          PowerOff();
          yield return Wait(10);                  if (Stop) yield break;
          In(Bracken); In(Thumper);
          yield return Wait(Rand(80, 110)); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          // Also goes through the Jester gate; at this point only spawns from the first wave count
          // toward it.
          In(Jester); In(CoilHead);
          yield return Wait(Rand(80, 110)); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          In(Nutcracker); In(Spider); }

        // Blackout, then three coil-heads one after another.
        static IEnumerator CoilSymphony()
        { yield return Wait(NightmareBlackoutWait() * .8f); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          PowerOff();
          yield return Wait(10);                  if (Stop) yield break;
          // Three coil-heads, each followed by 12 scaled seconds; each In call may still add a
          // companion.
          for (int i = 0; i < 3; i++) { In(CoilHead); yield return Wait(12); if (Stop) yield break; } }

        // Blackout, then four hunters in turn.
        static IEnumerator Gauntlet()
        { yield return Wait(NightmareBlackoutWait()); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          PowerOff();
          string[] seq = { Bracken, Thumper, Nutcracker, Jester };
          // Four waves follow the single blackout, each behind a 45-65 second wait and a 7-second
          // warning. The Jester at the end goes through the gate in In.
          foreach (var e in seq)
          { yield return Wait(Rand(45, 65)); if (Stop) yield break;
            yield return Telegraph(3);         if (Stop) yield break;
            In(e); } }

        // Tier 6. The dark start is rolled in RunEvent.
        static IEnumerator JudgementDay()
        { yield return Wait(Rand(25f, 40f)); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          In(Bracken); In(Thumper); In(Spider);
          yield return Wait(Rand(55, 70)); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          In(Jester); In(CoilHead); In(CoilHead);
          yield return Wait(Rand(55, 70)); if (Stop) yield break;
          // A mid-event blackout: flicker, 3 unscaled seconds, then power off, independent of the
          // dark-start roll.
          Flicker(); yield return new WaitForSeconds(3); if (Stop) yield break; PowerOff();
          yield return Wait(8);                  if (Stop) yield break;
          In(Nutcracker);
          In(Bracken);
          In(Spider);
          yield return Wait(Rand(55, 70)); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          // The final wave makes four In calls, and each can add a companion until the per-event
          // cap is reached.
          In(Thumper); In(CoilHead); In(Nutcracker); In(Snare); }

        // Coil-heads and hunters in quick succession, then a blackout.
        static IEnumerator SilentHunters()
        { yield return Wait(Rand(20f, 35f)); if (Stop) yield break;
          yield return Telegraph(3);           if (Stop) yield break;
          // Spawns come 18 scaled seconds apart, with no warning between them after the first.
          In(CoilHead); yield return Wait(18); if (Stop) yield break;
          In(Bracken); yield return Wait(18); if (Stop) yield break;
          In(CoilHead); yield return Wait(18); if (Stop) yield break;
          In(Nutcracker);
          yield return Wait(Rand(60, 80)); if (Stop) yield break;
          Flicker(); yield return new WaitForSeconds(3); if (Stop) yield break; PowerOff();
          yield return Wait(10);                  if (Stop) yield break;
          In(CoilHead); In(Bracken); }

        // Eight waves of random heavy hitters, blackouts after the third and sixth.
        static IEnumerator NoMercy()
        { string[] pool = { Bracken, Thumper, Nutcracker, CoilHead, Spider };
          for (int i = 0; i < 8; i++)
          { yield return Wait(i == 0 ? Rand(25, 40) : Rand(35, 50)); if (Stop) yield break;
            yield return Telegraph(2);         if (Stop) yield break;
            In(i == 3 ? Jester : pool[R.Next(pool.Length)]);            // the fourth wave is always a jester
            // These blackouts come 15 scaled seconds after the wave, with a flicker 3 seconds
            // before the cut.
            if (i == 2 || i == 5) { yield return Wait(15); if (Stop) yield break;
                                     Flicker(); yield return new WaitForSeconds(3); if (Stop) yield break; PowerOff(); } } }

        /// <summary>
        /// The event catalogue that RunEvent draws from. Tier is the first argument, and the last
        /// argument is true only for Hawk Patrol and Hungry Pack, the two events that call Out.
        /// </summary>
        public static readonly List<ChaosEvent> All = new List<ChaosEvent>
        {
            new ChaosEvent(1, "Stirring Vents", "one small thing crawls out of a vent", StirringVents, false),
            new ChaosEvent(1, "Faulty Wiring", "lights flicker; a spore lizard wanders in", FaultyWiring, false),
            new ChaosEvent(2, "Brownout", "breaker trips mid-run, a snare flea in the dark", Brownout, false),
            new ChaosEvent(2, "Crowded Vents", "two small waves of minor critters", CrowdedVents, false),
            new ChaosEvent(2, "Hawk Patrol", "baboon hawks roam outside", HawkPatrol, true),
            new ChaosEvent(3, "Hunters In The Walls", "a bracken, then a pair of hoarding bugs", HuntersInTheWalls, false),
            new ChaosEvent(3, "Blackout Hunt", "breaker trips, spider and fleas follow", BlackoutHunt, false),
            new ChaosEvent(3, "Hungry Pack", "an eyeless dog outside, trouble inside", HungryPack, true),
            new ChaosEvent(4, "Heavy Footsteps", "a thumper, then a nutcracker", HeavyFootsteps, false),
            new ChaosEvent(4, "Twisted Ensemble", "bracken, blackout, then a spider", TwistedEnsemble, false),
            new ChaosEvent(4, "Jester's Invitation", "two critters, a long warning, then a jester", JestersInvitation, false),
            new ChaosEvent(5, "Apex Hunt", "three telegraphed waves of heavy hitters", ApexHunt, false),
            new ChaosEvent(5, "Coil Symphony", "blackout, then three coil-heads", CoilSymphony, false),
            new ChaosEvent(5, "The Gauntlet", "bracken, thumper, nutcracker, jester in turn", Gauntlet, false),
            new ChaosEvent(6, "Judgement Day", "dark start, four brutal waves, rolling blackouts", JudgementDay, false),
            new ChaosEvent(6, "Silent Hunters", "dark start, coil-heads and hunters close in fast", SilentHunters, false),
            new ChaosEvent(6, "No Mercy", "dark start, a steady stream of heavy hitters", NoMercy, false),
        };
    }

    /// <summary>
    /// Enemy lookup by alias (cached per alias) and spawning inside at vents or
    /// outside at AI nodes, preferring spots away from living players.
    /// </summary>
    internal static class Spawner
    {
        /// <summary>
        /// Keyed by the full alias string. Misses are stored as null too, so a failed lookup is not
        /// repeated until ClearCache empties the dictionary.
        /// </summary>
        static readonly Dictionary<string, EnemyType> Cache = new Dictionary<string, EnemyType>();

        internal static void ClearCache() => Cache.Clear();

        static EnemyType FindEnemy(string aliases)
        {
            if (Cache.TryGetValue(aliases, out var cached)) return cached;
            var keys = aliases.Split('|');
            EnemyType found = null;
            // Searches the current level's inside, outside and daytime lists in that order and
            // takes the first match. Only if none matches does it scan every loaded EnemyType
            // asset.
            var level = RoundManager.Instance.currentLevel;
            foreach (var list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
            {
                if (list == null) continue;
                var e = list.FirstOrDefault(x => Matches(x.enemyType, keys));
                if (e != null) { found = e.enemyType; break; }
            }
            if (found == null)
                found = Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(t => Matches(t, keys));
            if (found == null) ChaosPlugin.Log.LogWarning($"Enemy not found for '{aliases}', skipping spawn.");
            Cache[aliases] = found;
            return found;
        }

        static bool Matches(EnemyType t, string[] keys)
        {
            // Types without a prefab never match. Keys are matched as substrings of the
            // lower-cased enemy name or asset name, so "dog" matches any name that contains it.
            if (t == null || t.enemyPrefab == null) return false;
            return keys.Any(k =>
                (t.enemyName ?? "").ToLowerInvariant().Contains(k) ||
                (t.name ?? "").ToLowerInvariant().Contains(k));
        }

        internal static List<Vector3> LivingPlayerPositions()
        {
            var list = new List<Vector3>();
            var sor = StartOfRound.Instance;
            // Only controlled, living players count.
            foreach (var p in sor.allPlayerScripts)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead) list.Add(p.transform.position);
            return list;
        }

        static float DistanceToPlayers(List<Vector3> players, Vector3 pos)
        {
            // With no living players, every spot reads 999, so it counts as far unless the minimum
            // distance is greater than that.
            if (players.Count == 0) return 999f;
            float min = float.MaxValue;
            // Returns the distance to the nearest player.
            foreach (var p in players) min = Mathf.Min(min, Vector3.Distance(p, pos));
            return min;
        }

        /// <summary>
        /// Spawns at the given vent node, or picks a random vent at least the minimum
        /// distance from all players (the farthest one if none qualifies).
        /// Returns the spawn node, or null if nothing was spawned.
        /// </summary>
        internal static Transform SpawnInside(string alias, Transform at = null)
        {
            var type = FindEnemy(alias);
            var vents = RoundManager.Instance.allEnemyVents;
            // Both paths need the type and at least one vent, even when a node is given.
            if (type == null || vents == null || vents.Length == 0) return null;
            if (at == null)
            {
                var players = LivingPlayerPositions();
                // Pairs each vent that has a floor node with its distance to the nearest living
                // player; the list keeps vent order.
                var scored = vents.Where(v => v != null && v.floorNode != null)
                    .Select(v => new { v, d = DistanceToPlayers(players, v.floorNode.position) }).ToList();
                if (scored.Count == 0) return null;
                // Picks at random among vents at least MinSpawnDistance away, or else the farthest
                // one. With a minimum of 30 and vents at 10, 25 and 28, the vent at 28 is used.
                var far = scored.Where(s => s.d >= ChaosPlugin.MinSpawnDistance.Value).ToList();
                at = far.Count > 0 ? far[ChaosDirector.Rng.Next(far.Count)].v.floorNode
                                   : scored.OrderByDescending(s => s.d).First().v.floorNode;
            }
            // Spawns at the node's position facing its yaw, and returns the node so In can place a
            // companion there.
            RoundManager.Instance.SpawnEnemyGameObject(at.position, at.eulerAngles.y, -1, type);
            ChaosDirector.MobsSpawned++;
            return at;
        }

        /// <summary>Spawns near a random outside AI node, preferring nodes away from players.</summary>
        internal static bool SpawnOutside(string alias)
        {
            var type = FindEnemy(alias);
            var nodes = RoundManager.Instance.outsideAINodes;
            if (type == null || nodes == null || nodes.Length == 0) return false;
            var players = LivingPlayerPositions();
            var candidates = nodes.Where(n => n != null).ToList();
            if (candidates.Count == 0) return false;
            // When no node is far enough, this falls back to any random node rather than the
            // farthest one.
            var far = candidates.Where(n => DistanceToPlayers(players, n.transform.position) >= ChaosPlugin.MinSpawnDistance.Value).ToList();
            var node = far.Count > 0 ? far[ChaosDirector.Rng.Next(far.Count)] : candidates[ChaosDirector.Rng.Next(candidates.Count)];
            // The final spot is a random navmesh point within 8 units of the node, and the enemy
            // spawns with yaw 0.
            var pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(node.transform.position, 8f);
            RoundManager.Instance.SpawnEnemyGameObject(pos, 0f, -1, type);
            ChaosDirector.MobsSpawned++;
            return true;
        }
    }
}
