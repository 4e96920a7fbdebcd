/*
 * Reads another add-on's upgrade level by reflection, finding that add-on by its plugin GUID in
 * the BepInEx chainloader. GetMidasLevel prefers the config override. Otherwise it scans the
 * add-on's assembly for candidate types, gets a live instance through FindInstance and reads a
 * level-like int through TryReadLevel. Any failure gives 0, and Log writes only the first message
 * it is handed.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ChaosMoons
{
    // Lategame Upgrades compatibility: reads the current Midas Touch level.
    internal static class LguCompat
    {
        private const string Guid = "com.malco.lethalcompany.moreshipupgrades";
        private static bool _logged;

        internal static bool Present { get { return Chainloader.PluginInfos.ContainsKey(Guid); } }

        // Current Midas Touch level. MidasLevelOverride >= 0 always wins; otherwise 0 when
        // the mod is absent or its internals cannot be read.
        internal static int GetMidasLevel()
        {
            int overrideValue = ChaosPlugin.MidasLevelOverride.Value;
            // A non-negative override is returned even when the add-on is absent; a negative value
            // turns the override off.
            if (overrideValue >= 0) return overrideValue;
            if (!Present) return 0;

            try
            {
                var pi = Chainloader.PluginInfos[Guid];
                var asm = pi.Instance.GetType().Assembly;
                // Candidates are non-abstract types with "midas" anywhere in the name, ignoring
                // case; a type that fails to load makes GetTypes throw, which lands in the catch
                // and returns 0.
                var types = asm.GetTypes()
                    .Where(t => !t.IsAbstract && t.Name.IndexOf("midas", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                // The first candidate that has a live instance and a readable level wins, in the
                // assembly's type order.
                foreach (var type in types)
                {
                    object inst = FindInstance(type);
                    if (inst == null) continue;
                    if (TryReadLevel(type, inst, out int level, out string member))
                    {
                        Log(string.Format("Midas Touch level {0} read from {1}.{2}", level, type.FullName, member));
                        // Negative readings are clamped to 0.
                        return Mathf.Max(0, level);
                    }
                }
                Log("Lategame Upgrades found, but Midas Touch level could not be read automatically. Candidate types: " +
                    (types.Count == 0 ? "none" : string.Join(", ", types.Select(t => t.FullName).ToArray())) +
                    ". Set 'MidasLevelOverride' in the config to apply the penalty manually.");
            }
            catch (Exception e)
            {
                Log("Midas Touch lookup failed: " + e.Message);
            }
            return 0;
        }

        // Instance lookup: Unity objects by type, otherwise a static Instance.
        private static object FindInstance(Type type)
        {
            // Unity types are found as a loaded scene object; other types are found through a
            // static Instance property, then a static field of that name.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return UnityEngine.Object.FindObjectOfType(type);
            var p = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (p != null) return p.GetValue(null, null);
            var f = type.GetField("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return f != null ? f.GetValue(null) : null;
        }

        // Reads an int that looks like the Midas Touch level. Fields first, then properties
        // and parameterless methods by name.
        private static bool TryReadLevel(Type type, object inst, out int level, out string member)
        {
            level = 0; member = null;
            // Name matching ignores case, so "Level" and "LEVEL" both qualify, and the first match
            // in reflection order is taken.
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType == typeof(int) && f.Name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                { level = (int)f.GetValue(inst); member = f.Name; return true; }
            }
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (p.PropertyType == typeof(int) && p.CanRead && p.GetIndexParameters().Length == 0 &&
                    p.Name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                { level = (int)p.GetValue(inst, null); member = p.Name; return true; }
            }
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.ReturnType == typeof(int) && m.GetParameters().Length == 0 &&
                    m.Name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                { level = (int)m.Invoke(inst, null); member = m.Name + "()"; return true; }
            }
            return false;
        }

        private static void Log(string msg)
        {
            // _logged is never reset, so only the first message of the process is written, whether
            // it reports success or failure.
            if (_logged) return;
            _logged = true;
            ChaosPlugin.Log.LogInfo("[LGU compat] " + msg);
        }
    }
}
