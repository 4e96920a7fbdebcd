/*
 * Holds one chaos event's tier, display name, description and outside flag, plus Run, a factory
 * that returns a fresh coroutine each time it is called.
 */
using System;
using System.Collections;

namespace ChaosMoons
{
    // One random event with its tier, name, description and coroutine.
    // UsesOutside marks events that take place outside.
    internal class ChaosEvent
    {
        public ChaosEvent(int tier, string name, string desc, Func<IEnumerator> run, bool outside = false)
        { Tier = tier; Name = name; Description = desc; Run = run; UsesOutside = outside; }
        public int Tier;
        public string Name;
        public string Description;
        public bool UsesOutside;
        public Func<IEnumerator> Run;
    }
}
