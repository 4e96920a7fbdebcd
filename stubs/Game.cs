/*
 * Stand-in for the game's own classes that the plug-in reaches (the round, the level manager,
 * the HUD, the day clock, the ship terminal, enemies, vents, the breaker box, scrap, players),
 * and StandInGame, which builds the game's world as the game's start would. Each class does the
 * plain work its callers expect and prints what the game would show: chat lines, tips, spawns and
 * kills with positions, flickers, power, the breaker, noises, scrap values, terminal replies and
 * credits. Plain code written from the plug-in's calls; not the game itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    /// <summary>The moon's risk letter: Safe, D, C, B, A, S, S+ or S++.</summary>
    public string riskLevel;
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<Item> spawnableScrap = new List<Item>();
}

public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity = 10; }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
}

public class Item : ScriptableObject { public string itemName; public int minValue, maxValue; }

public class GrabbableObject : NetworkBehaviour { public Item itemProperties; public int scrapValue; }

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        Console.WriteLine("[kill] {0} {1} at {2}", enemyType.enemyName, isOutside ? "outside" : "inside", transform.position);
    }
}

public class EnemyVent : NetworkBehaviour { public Transform floorNode; }

public class BreakerBox : NetworkBehaviour
{
    public void SetSwitchesOff() { Console.WriteLine("[breaker] the breaker box's switches flip off"); }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
    }
}

namespace TMPro
{
    public class TMP_InputField { public string text = ""; }
}

/// <summary>Prints the chat (tags stripped, as the player sees it) and tip pop-ups.</summary>
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    private void Awake() { Instance = this; }
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    { Console.WriteLine("[chat] " + Regex.Replace(chatMessage, "<[^>]*>", "")); }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    { Console.WriteLine("[tip] {0}: {1}", headerText, bodyText); }
}

/// <summary>The day runs while the ship is down: normalizedTimeOfDay goes from 0 to 1 over totalTime seconds.</summary>
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float totalTime = 900f;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public int timesFulfilledQuota;
    private void Awake() { Instance = this; }
    private void Update()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
    }
}

/// <summary>The round: routing, landing and leaving, and the players.</summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public bool shipHasLanded, shipIsLeaving;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AudioSource speakerAudioSource;
    public int randomMapSeed = 1;
    private readonly System.Random _seeds = new System.Random(1);

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { Console.WriteLine("[game] round started"); }

    public void ChangeLevel(int levelID)
    {
        currentLevel = levels[levelID];
        Console.WriteLine("[game] routed to {0} ({1})", currentLevel.PlanetName, currentLevel.riskLevel);
    }

    /// <summary>Loads the routed level, spawns its scrap and lands.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        randomMapSeed = _seeds.Next(1, 100000000);
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
        if (currentLevel.spawnEnemiesAndScrap) RoundManager.Instance.SpawnScrapInLevel();
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTime = TimeOfDay.Instance.normalizedTimeOfDay = 0f;
        shipHasLanded = true;
        Console.WriteLine("[game] the ship has landed on {0}", currentLevel.PlanetName);
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
        Console.WriteLine("[game] the ship is taking off");
        ShipHasLeft();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        Console.WriteLine("[game] the ship is in orbit");
    }
}

/// <summary>The level: its vents, outside nodes, enemies, scrap, lights and power.</summary>
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public float scrapValueMultiplier = 1f;
    private System.Random _rng = new System.Random(1);

    private void Awake() { Instance = this; }

    /// <summary>Lays out the level from the seed: vents inside the facility (below y = -50), AI nodes outside.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        _rng = new System.Random(randomSeed);
        SpawnedEnemies.Clear();
        allEnemyVents = new EnemyVent[newLevel.spawnEnemiesAndScrap ? 8 : 0];
        for (int i = 0; i < allEnemyVents.Length; i++)
        {
            allEnemyVents[i] = new GameObject("EnemyVent" + i).AddComponent<EnemyVent>();
            allEnemyVents[i].floorNode = new GameObject("VentFloorNode" + i).transform;
            allEnemyVents[i].floorNode.position = new Vector3(_rng.Next(-80, 80), -150f, _rng.Next(-80, 80));
            allEnemyVents[i].floorNode.eulerAngles = new Vector3(0f, _rng.Next(0, 360), 0f);
        }
        outsideAINodes = new GameObject[newLevel.spawnEnemiesAndScrap ? 10 : 0];
        for (int i = 0; i < outsideAINodes.Length; i++)
        {
            outsideAINodes[i] = new GameObject("OutsideAINode" + i);
            outsideAINodes[i].transform.position = new Vector3(_rng.Next(-120, 120), 0f, _rng.Next(-120, 120));
        }
        Console.WriteLine("[game] level {0} loaded (seed {1})", newLevel.PlanetName, randomSeed);
    }

    /// <summary>Spawns eight pieces of the level's scrap, each worth its random base value times scrapValueMultiplier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        if (currentLevel.spawnableScrap.Count == 0) return;
        var values = new List<string>();
        for (int i = 0; i < 8; i++)
        {
            Item item = currentLevel.spawnableScrap[_rng.Next(currentLevel.spawnableScrap.Count)];
            var scrap = new GameObject(item.itemName).AddComponent<GrabbableObject>();
            scrap.itemProperties = item;
            scrap.scrapValue = (int)(_rng.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier);
            values.Add(item.itemName + " " + scrap.scrapValue);
        }
        Console.WriteLine("[scrap] " + string.Join(", ", values));
    }

    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var enemy = new GameObject(enemyType.enemyName).AddComponent<EnemyAI>();
        enemy.enemyType = enemyType;
        enemy.transform.position = spawnPosition;
        enemy.transform.eulerAngles = new Vector3(0f, yRot, 0f);
        enemy.isOutside = spawnPosition.y > -50f;
        SpawnedEnemies.Add(enemy);
        Console.WriteLine("[spawn] {0} {1} at {2}", enemyType.enemyName, enemy.isOutside ? "outside" : "inside", spawnPosition);
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f)
    {
        double a = _rng.NextDouble() * Math.PI * 2, r = _rng.NextDouble() * radius;
        return pos + new Vector3((float)(Math.Cos(a) * r), 0f, (float)(Math.Sin(a) * r));
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false) { Console.WriteLine("[lights] the facility lights flicker"); }

    public void SwitchPower(bool on) { Console.WriteLine("[power] facility power " + (on ? "on" : "off")); }

    /// <summary>Living outside enemies within range hear the noise.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        var heard = SpawnedEnemies.Where(e => e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) <= noiseRange).Select(e => e.enemyType.enemyName).ToList();
        Console.WriteLine("[noise] at {0}, range {1:0} m, loudness {2:0.00}; heard by: {3}", noisePosition, noiseRange, noiseLoudness, heard.Count == 0 ? "nobody" : string.Join(", ", heard));
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText = true;
}

/// <summary>The ship terminal: the group's credits and the typed sentence's reply.</summary>
public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60;
    public int numberOfItemsInDropship;
    public TMP_InputField screenText = new TMP_InputField();
    public int textAdded;

    /// <summary>Submits what was typed (the last textAdded characters) and shows the reply.</summary>
    public void OnSubmit() { LoadNewNode(ParsePlayerSentence()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim();
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "\n[stand-in terminal: the game has no command '" + typed + "']\n\n";
        return node;
    }

    public void LoadNewNode(TerminalNode node) { Console.WriteLine("[terminal]" + node.displayText.TrimEnd()); }

    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    { Console.WriteLine("[credits] {0} synced to every player ({1} item(s) in the dropship)", newGroupCredits, numItemsInShip); }
}

/// <summary>Builds the game's world as the game's start does: the managers, the ship, the players, the enemy assets and the moons.</summary>
public static class StandInGame
{
    private static readonly (string name, string asset, bool outside)[] Enemies =
    {
        ("Hoarding bug", "HoarderBug", false), ("Snare flea", "Centipede", false), ("Spore lizard", "Puffer", false),
        ("Hygrodere", "Blob", false), ("Bunker spider", "SandSpider", false), ("Bracken", "Flowerman", false),
        ("Thumper", "Crawler", false), ("Nutcracker", "Nutcracker", false), ("Jester", "Jester", false),
        ("Coil-head", "SpringMan", false), ("Masked", "MaskedPlayerEnemy", false),
        ("Baboon hawk", "BaboonHawk", true), ("Eyeless dog", "MouthDog", true),
    };

    /// <summary>Creates the world in orbit over the Company, then runs one frame so the Start methods run.</summary>
    public static void Boot()
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("HangarShip");
        var speaker = new GameObject("ShipSpeaker").AddComponent<AudioSource>();
        speaker.transform.position = new Vector3(0f, 3f, -2f);
        var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        sor.speakerAudioSource = speaker;
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("Terminal").AddComponent<Terminal>();
        new GameObject("BreakerBox").AddComponent<BreakerBox>();
        foreach (var e in Enemies)
        {
            var t = ScriptableObject.CreateInstance<EnemyType>();
            t.name = e.asset; t.enemyName = e.name; t.isOutsideEnemy = e.outside;
            t.enemyPrefab = new GameObject(e.asset + "Prefab");
        }
        SetPlayers(4);
        sor.ChangeLevel(Company().levelID);
        Simulation.Frame(0f);
    }

    /// <summary>The first count players are alive and controlled, standing in the ship; the host and count-1 guests are connected clients.</summary>
    public static void SetPlayers(int count)
    {
        var sor = StartOfRound.Instance;
        var clients = NetworkManager.Singleton.ConnectedClients;
        clients.Clear();
        for (int i = 0; i < Math.Max(1, count); i++) clients.Add((ulong)i);
        while (sor.allPlayerScripts.Length < Math.Max(4, count))
        {
            var p = new GameObject("Player" + sor.allPlayerScripts.Length).AddComponent<PlayerControllerB>();
            p.transform.position = new Vector3(sor.allPlayerScripts.Length, 0.5f, 0f);
            sor.allPlayerScripts = sor.allPlayerScripts.Append(p).ToArray();
        }
        for (int i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            sor.allPlayerScripts[i].isPlayerControlled = i < count;
            sor.allPlayerScripts[i].isPlayerDead = false;
        }
    }

    /// <summary>The Company building: a level with no enemies and no scrap.</summary>
    public static SelectableLevel Company()
    {
        var level = Level("71 Gordion", "Safe");
        level.spawnEnemiesAndScrap = false;
        return level;
    }

    /// <summary>The moon of that name (made on first use) with the given risk, its enemies and its scrap.</summary>
    public static SelectableLevel Moon(string name, string risk)
    {
        var level = Level(name, risk);
        if (level.Enemies.Count > 0) return level;
        foreach (var t in Resources.FindObjectsOfTypeAll<EnemyType>())
            (t.isOutsideEnemy ? level.OutsideEnemies : level.Enemies).Add(new SpawnableEnemyWithRarity { enemyType = t });
        foreach (var s in new[] { ("Brass bell", 48, 80), ("Large axle", 36, 56), ("Cookie mold pan", 12, 40), ("Magnifying glass", 44, 60) })
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = s.Item1; item.minValue = s.Item2; item.maxValue = s.Item3;
            level.spawnableScrap.Add(item);
        }
        return level;
    }

    private static SelectableLevel Level(string name, string risk)
    {
        var sor = StartOfRound.Instance;
        var level = sor.levels.FirstOrDefault(l => l.PlanetName == name);
        if (level == null)
        {
            level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = level.PlanetName = name;
            level.levelID = sor.levels.Length;
            sor.levels = sor.levels.Append(level).ToArray();
        }
        level.riskLevel = risk;
        return level;
    }
}
