/*
 * Does the host's part for the tests, as the example does: a fresh stand-in world, a config file
 * with the given lines, the plug-in registered in the chainloader and its GameObject created so
 * Awake runs, then the game booted. Output printed by the stand-ins is captured for assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosMoons.Tests
{
    internal static class Host
    {
        internal static StringWriter Out;

        /// <summary>Loads the plug-in over a config file that holds the given "[Section]" and "Key = value" lines.</summary>
        internal static string Load(params string[] config)
        {
            new Harmony(ChaosPlugin.GUID).UnpatchAll(ChaosPlugin.GUID);
            Simulation.Reset();
            Chainloader.PluginInfos.Clear();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "chaosmoons-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            string cfg = Path.Combine(Paths.ConfigPath, ChaosPlugin.GUID + ".cfg");
            File.WriteAllLines(cfg, config);
            Out = new StringWriter();
            Console.SetOut(Out);
            var info = new PluginInfo { Metadata = new BepInPlugin(ChaosPlugin.GUID, "Chaos Moons", "1.11.0") };
            Chainloader.PluginInfos[ChaosPlugin.GUID] = info;
            info.Instance = new GameObject("Chaos Moons").AddComponent<ChaosPlugin>();
            StandInGame.Boot();
            ChaosDirector.Rng = new System.Random(7);
            Bounties.HandleCommand(new[] { "bounty", "abandon" });
            return cfg;
        }

        /// <summary>What the stand-ins printed since the last call.</summary>
        internal static string Said()
        {
            string s = Out.ToString();
            Out.GetStringBuilder().Clear();
            return s;
        }

        /// <summary>Routes to the moon (made with the given risk), loads it, spawns its scrap and lands.</summary>
        internal static SelectableLevel Land(string moon, string risk)
        {
            var level = moon == null ? StandInGame.Company() : StandInGame.Moon(moon, risk);
            StartOfRound.Instance.ChangeLevel(level.levelID);
            StartOfRound.Instance.StartGame();
            return level;
        }

        /// <summary>Types the text into the ship terminal and returns what was printed.</summary>
        internal static string Terminal(string text)
        {
            Said();
            var term = UnityEngine.Object.FindObjectOfType<global::Terminal>();
            term.screenText.text += "\n>" + text;
            term.textAdded = text.Length;
            term.OnSubmit();
            return Said();
        }

        /// <summary>Takes bounty 1 at the terminal; returns its enemy type, kill count and reward.</summary>
        internal static (EnemyType type, int count, int reward) TakeBounty()
        {
            var m = Regex.Match(Terminal("bounty take 1"), @"Accepted: (.+) x(\d)\nReward: (\d+)");
            var type = Resources.FindObjectsOfTypeAll<EnemyType>().First(t => string.Equals(t.enemyName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            return (type, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        }

        /// <summary>Hands the intercom message for the given clip to this machine; returns what was printed.</summary>
        internal static string ReceiveIntercom(int clip)
        {
            var msg = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            msg.WriteValueSafe(clip);
            Said();
            NetworkManager.Singleton.CustomMessagingManager.ReceiveNamedMessage("ChaosMoons_Intercom", 0, msg);
            return Said();
        }
    }
}
