/*
 * The start. Does BepInEx's part (config folder BepInEx/config next to where it runs, each plug-in
 * registered in the chainloader, its GameObject created so Awake runs; other plug-in assemblies
 * named on the command line are loaded the same way), boots the stand-in game, then reads one
 * command a line from standard input and calls the game stand-in's own methods for it. The mod's
 * patches and coroutines do the rest; every effect is printed by the stand-ins.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        Paths.ConfigPath = Path.Combine("BepInEx", "config");
        Load(typeof(ChaosMoons.ChaosPlugin).Assembly);
        foreach (string path in args) Load(Assembly.LoadFrom(Path.GetFullPath(path)));
        StandInGame.Boot();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            Console.WriteLine("> " + string.Join(" ", w));
            if (!Run(w)) break;
        }
    }

    /// <summary>Registers and creates every BepInPlugin class of the assembly, as BepInEx's chainloader does.</summary>
    static void Load(Assembly asm)
    {
        foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var meta = t.GetCustomAttribute<BepInPlugin>();
            if (meta == null) continue;
            var info = new PluginInfo { Metadata = meta, Location = asm.Location };
            Chainloader.PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(t);
        }
    }

    static bool Run(string[] w)
    {
        var sor = StartOfRound.Instance;
        var net = NetworkManager.Singleton;
        string arg = w.Length > 1 ? w[1] : "";
        switch (w[0])
        {
            case "players": StandInGame.SetPlayers(int.Parse(arg)); break;
            case "host": net.IsServer = true; break;
            case "guest": net.IsServer = false; net.LocalClientId = 1; break;
            case "quota": TimeOfDay.Instance.timesFulfilledQuota = int.Parse(arg); break;
            case "land":
                sor.ChangeLevel(StandInGame.Moon(arg, w.Length > 2 ? w[2] : "Safe").levelID);
                sor.StartGame();
                break;
            case "company": sor.ChangeLevel(StandInGame.Company().levelID); sor.StartGame(); break;
            case "wait": Simulation.Advance(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "kill":
                foreach (var e in RoundManager.Instance.SpawnedEnemies.Where(e => !e.isEnemyDead && (arg == "all" || e.enemyType.enemyName.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0)).ToList())
                    e.KillEnemy();
                break;
            case "terminal":
                var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                string typed = string.Join(" ", w.Skip(1));
                term.screenText.text += "\n\n>" + typed;
                term.textAdded = typed.Length;
                term.OnSubmit();
                break;
            case "leave": sor.ShipLeave(); break;
            case "receive":
                var msg = new Unity.Netcode.FastBufferWriter(4, Unity.Collections.Allocator.Temp);
                int clip = int.Parse(w.Last());
                msg.WriteValueSafe(in clip);
                net.CustomMessagingManager.ReceiveNamedMessage("ChaosMoons_Intercom", 0, msg);
                break;
            case "quit": return false;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
        return true;
    }
}
