/*
 * Reads the Midas Touch upgrade level from the Lategame Upgrades plugin by reflection, with a
 * config override taking precedence. GetMidasLevel scans that plugin's assembly for non-abstract
 * types with "midas" in the name, then finds a live instance through FindInstance. TryReadLevel
 * then takes the first int member named with "level". Any failure yields 0. Log writes only its
 * first message per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ChaosMoons
{
    internal static class LguCompat
    {
        private const string Guid = "com.malco.lethalcompany.moreshipupgrades";
        private static bool _logged;

        /// <summary>
        /// Presence is keyed purely on the plugin's GUID in the chainloader.
        /// </summary>
        internal static bool Present => Chainloader.PluginInfos.ContainsKey(Guid);

        internal static int GetMidasLevel()
        {
            int overrideVal = ChaosPlugin.MidasLevelOverride.Value;
            // Any value of 0 or more wins, so 0 disables the penalty even when the plugin is
            // installed.
            if (overrideVal >= 0) return overrideVal;
            if (!Present) return 0;

            try
            {
                Type pluginType = Chainloader.PluginInfos[Guid].Instance.GetType();
                // If the assembly cannot be fully loaded, GetTypes throws, and the catch below
                // turns that into level 0.
                List<Type> candidates = pluginType.Assembly.GetTypes()
                    .Where(t => !t.IsAbstract
                        && t.Name.IndexOf("midas", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                foreach (Type t in candidates)
                {
                    object inst = FindInstance(t);
                    if (inst == null) continue;
                    if (TryReadLevel(t, inst, out int level, out string member))
                    {
                        Log($"Midas Touch level {level} read from {t.FullName}.{member}");
                        // A negative level read from the plugin is clamped to 0.
                        return Mathf.Max(0, level);
                    }
                }
                Log("Lategame Upgrades found, but Midas Touch level could not be " +
                    "read automatically. Candidate types: " +
                    (candidates.Count == 0 ? "none" :
                        string.Join(", ", candidates.Select(c => c.FullName))) +
                    ". Set 'MidasLevelOverride' in the config to apply the penalty manually.");
            }
            catch (Exception e)
            {
                Log($"Midas Touch lookup failed: {e.Message}");
            }
            return 0;
        }

        // Unity objects need FindObjectOfType; plain singletons have static access
        private static object FindInstance(Type type)
        {
            // Unity objects are looked up in the loaded scene and may be null. Other types are
            // tried through a static Instance property, then a static field.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                return UnityEngine.Object.FindObjectOfType(type);

            PropertyInfo prop = type.GetProperty("Instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (prop != null) return prop.GetValue(null);
            FieldInfo field = type.GetField("Instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return field?.GetValue(null);
        }

        // Prefer an int member whose name contains "level"; works whether the mod
        // exposes a field, a property, or a parameterless int method.
        private static bool TryReadLevel(Type type, object inst, out int level, out string member)
        {
            level = 0;
            member = null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // Fields are tried before properties, and properties before parameterless methods,
            // with the first int match winning. Members must be exactly int.
            foreach (FieldInfo f in type.GetFields(flags))
                if (f.FieldType == typeof(int)
                    && f.Name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                { level = (int)f.GetValue(inst); member = f.Name; return true; }

            foreach (PropertyInfo p in type.GetProperties(flags))
                if (p.PropertyType == typeof(int) && p.CanRead
                    && p.GetIndexParameters().Length == 0
                    && p.Name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                { level = (int)p.GetValue(inst); member = p.Name; return true; }

            foreach (MethodInfo m in type.GetMethods(flags))
                if (m.ReturnType == typeof(int) && m.GetParameters().Length == 0
                    && m.Name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                { level = (int)m.Invoke(inst, null); member = m.Name + "()"; return true; }

            return false;
        }

        private static void Log(string msg)
        {
            // The flag is static and never reset, so only the first message of the session is ever
            // logged.
            if (_logged) return;
            _logged = true;
            ChaosPlugin.Log.LogInfo($"[LGU compat] {msg}");
        }
    }
}
