/*
 * Loads the embedded 16-bit WAV clips once, then on tier 5 and 6 moons runs a coroutine that waits
 * for the event to go active and fires bursts after random gaps until the event stops. Each burst
 * plays through one shared hidden AudioSource at the ship speaker and adds to
 * ChaosDirector.IntercomBursts. When this peer is the server, the burst also sends the clip index
 * to the other clients, and it can make an in-game noise at the same spot. Guests play that index
 * from their own clip list, so every peer must load the same clips in the same sorted order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ChaosMoons
{
    // Loud intercom glitches on Nightmare and Merciless moons. Clips are embedded
    // resources.
    //
    // Each burst makes one real in-game noise at the ship speaker (PlayAudibleNoise)
    // so eyeless dogs hear it.
    internal static class Intercom
    {
        private const string ResourcePrefix = "ChaosMoons.Sounds.";
        /// <summary>
        /// Clips and ClipNames are parallel lists: index i in both is the same clip, and that index
        /// is also what travels over the network.
        /// </summary>
        private static readonly List<AudioClip> Clips = new List<AudioClip>();
        private static readonly List<string> ClipNames = new List<string>();
        /// <summary>
        /// Set before loading starts, so a load that throws part-way is not retried and keeps
        /// whatever clips were added before the failure.
        /// </summary>
        private static bool _loaded;
        private static AudioSource _source;
        private static UnityEngine.Audio.AudioMixerGroup _mixer;
        private static System.Random R { get { return ChaosDirector.Rng; } }
        private static float Rand(float a, float b) { return a + (float)R.NextDouble() * (b - a); }

        // ---------- clips ----------

        private static void LoadClips()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                Assembly asm = typeof(Intercom).Assembly;
                // Sorting by name fixes the order, so a given index means the same clip on the
                // host and on guests with the same resources.
                foreach (string name in asm.GetManifestResourceNames()
                    .Where(n => n.StartsWith(ResourcePrefix) && n.EndsWith(".wav"))
                    .OrderBy(n => n))
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        float[] data = DecodeWav(ms.ToArray(), out int ch, out int rate);
                        if (data == null || data.Length == 0) continue;
                        string shortName = name.Substring(ResourcePrefix.Length);
                        // The length is in frames: 88200 interleaved stereo samples give 44100
                        // frames, which is one second at 44100 Hz.
                        AudioClip clip = AudioClip.Create(shortName, data.Length / ch, ch, rate, false);
                        clip.SetData(data, 0);
                        clip.hideFlags = HideFlags.HideAndDontSave;
                        Clips.Add(clip);
                        ClipNames.Add(shortName);
                    }
                }
                ChaosPlugin.Log.LogInfo("Intercom: loaded " + Clips.Count + " sound(s).");
            }
            catch (Exception e) { ChaosPlugin.Log.LogError("Intercom sound load failed: " + e); }
        }

        // Minimal 16-bit PCM WAV parser; returns null for other sample formats.
        private static float[] DecodeWav(byte[] b, out int channels, out int rate)
        {
            channels = 1; rate = 44100;
            int bits = 16;
            int pos = 12; // skip RIFF header
            while (pos + 8 <= b.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int data = pos + 8;
                if (tag == "fmt ")
                {
                    // Within the fmt chunk, channels sit at offset 2, the sample rate at 4 and
                    // bits per sample at 14; the format code at offset 0 is not read.
                    channels = BitConverter.ToInt16(b, data + 2);
                    rate = BitConverter.ToInt32(b, data + 4);
                    bits = BitConverter.ToInt16(b, data + 14);
                }
                else if (tag == "data")
                {
                    if (bits != 16) return null;
                    size = Math.Min(size, b.Length - data);
                    int samples = size / 2;
                    float[] f = new float[samples];
                    for (int i = 0; i < samples; i++)
                        f[i] = BitConverter.ToInt16(b, data + i * 2) / 32768f;
                    return f;
                }
                // Chunks are padded to an even length: a 7-byte chunk whose data starts at 20 puts
                // the next tag at 20 + 7 + 1 = 28.
                pos = data + size + (size & 1);
            }
            return null;
        }

        // ---------- positioning + playback ----------

        // Speaker lookup: StartOfRound.speakerAudioSource via reflection, then any
        // object named like a speaker, then the ship itself. Also remembers the
        // speaker's mixer so the sound is routed like the ship's own speaker.
        private static Vector3? SpeakerPosition()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return null;
            try
            {
                FieldInfo f = typeof(StartOfRound).GetField("speakerAudioSource",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                AudioSource speaker = f != null ? f.GetValue(sor) as AudioSource : null;
                if (speaker != null)
                {
                    _mixer = speaker.outputAudioMixerGroup;
                    return speaker.transform.position;
                }
                foreach (AudioSource src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                {
                    if (src == null || src.gameObject.name.IndexOf("speaker", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _mixer = src.outputAudioMixerGroup;
                    return src.transform.position;
                }
                GameObject ship = GameObject.Find("HangarShip");
                if (ship != null) return ship.transform.position;
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Speaker lookup failed: " + e.Message); }
            // Null, from a missing object or a thrown lookup, makes Play fall back to centered 2D
            // sound and makes Fire skip the noise.
            return null;
        }

        private static void Play(int index)
        {
            LoadClips();
            // Drops indices this peer has no clip for, such as one from a host that loaded more
            // sounds.
            if (index < 0 || index >= Clips.Count) return;
            Vector3? speaker = SpeakerPosition();
            // One source is created lazily and reused; PlayOneShot lets a double burst overlap the
            // previous clip instead of cutting it off.
            if (_source == null)
            {
                GameObject go = new GameObject("ChaosMoonsIntercom");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _source = go.AddComponent<AudioSource>();
                _source.playOnAwake = false;
            }
            _source.outputAudioMixerGroup = _mixer;
            _source.spatialBlend = speaker.HasValue ? 1f : 0f; // 3D at the ship speaker, otherwise centered
            _source.rolloffMode = AudioRolloffMode.Linear;
            _source.minDistance = ChaosPlugin.IntercomMinDistance.Value;
            _source.maxDistance = ChaosPlugin.IntercomMaxDistance.Value;
            _source.dopplerLevel = 0f;
            if (speaker.HasValue) _source.transform.position = speaker.Value;
            _source.PlayOneShot(Clips[index], Mathf.Clamp01(ChaosPlugin.IntercomVolume.Value));
        }

        private static void Fire(int index)
        {
            // The order is play locally, count, broadcast, then make the noise; the count rises
            // even if Play dropped the index.
            Play(index);
            ChaosDirector.IntercomBursts++;
            SendToClients(index);
            if (!ChaosPlugin.IntercomLuresDogs.Value) return;
            try
            {
                Vector3? speaker = SpeakerPosition();
                if (speaker.HasValue && RoundManager.Instance != null)
                    RoundManager.Instance.PlayAudibleNoise(speaker.Value, ChaosPlugin.IntercomNoiseRange.Value,
                        ChaosPlugin.IntercomNoiseLoudness.Value, 0, false, 0);
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Intercom noise failed: " + e.Message); }
        }

        // Host asks the other clients (who have the mod) to play the same clip, so
        // guests hear the intercom too instead of silence. Clients without the mod
        // get nothing regardless.
        private const string MessageName = "ChaosMoons_Intercom";

        private static void SendToClients(int index)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only the server sends, and only when someone besides itself is connected;
                // ConnectedClientsIds includes the host, so a count of 1 is a solo game.
                if (nm == null || !nm.IsServer || nm.ConnectedClientsIds.Count <= 1) return;
                using (FastBufferWriter w = new FastBufferWriter(4, Allocator.Temp, -1))
                {
                    w.WriteValueSafe(in index);
                    nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, w, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Intercom send failed: " + e.Message); }
        }

        // Called from the StartOfRound.Start patch.
        internal static void RegisterClientHandler()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null) return;
                // Removing the old handler first means repeated StartOfRound.Start calls leave one
                // handler for the name.
                nm.CustomMessagingManager.UnregisterNamedMessageHandler(MessageName);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Intercom handler registration failed: " + e.Message); }
        }

        private static void OnMessage(ulong senderId, FastBufferReader reader)
        {
            try
            {
                // The server already played the clip in Fire, so it ignores the message.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) return;
                if (!ChaosPlugin.IntercomEnabled.Value) return;
                reader.ReadValueSafe(out int index);
                Play(index);
            }
            catch (Exception e) { ChaosPlugin.Log.LogWarning("Intercom receive failed: " + e.Message); }
        }

        // ---------- per-moon routine ----------

        internal static IEnumerator Routine(int tier)
        {
            // Tiers are 1-based, so 5 and 6 are Nightmare and Merciless; lower tiers end the
            // coroutine at once.
            if (!ChaosPlugin.IntercomEnabled.Value || tier < 5) yield break;
            LoadClips();
            if (Clips.Count == 0) yield break;
            // Polls once a second for up to 300 s until Events.Active is set, then gives up below
            // if it never was.
            for (float waited = 0f; !Events.Active && waited < 300f; waited += 1f)
                yield return new WaitForSeconds(1f);
            if (!Events.Active) yield break;
            // The first delay is scaled by 0.8 to 1.2, so the default 60 s gives 48 to 72 s.
            yield return Wait(ChaosPlugin.IntercomFirstDelay.Value * Rand(0.8f, 1.2f));
            while (!Events.Stop)
            {
                float min = tier >= 6 ? ChaosPlugin.MercilessIntercomMin.Value : ChaosPlugin.NightmareIntercomMin.Value;
                float max = tier >= 6 ? ChaosPlugin.MercilessIntercomMax.Value : ChaosPlugin.NightmareIntercomMax.Value;
                // Min and Max guard against swapped settings: min 200 and max 150 still give a gap
                // between 150 and 200 s.
                yield return Wait(Rand(Mathf.Min(min, max), Mathf.Max(min, max)));
                if (Events.Stop) yield break;
                Fire(PickClip(tier));
                // Each Merciless burst has its own roll; at 0.25 about one burst in four is
                // followed by a second one after 4 to 8 s.
                if (tier >= 6 && R.NextDouble() < ChaosPlugin.MercilessDoubleBurstChance.Value)
                {
                    yield return Wait(Rand(4f, 8f));
                    if (Events.Stop) yield break;
                    Fire(PickClip(tier));
                }
            }
        }

        private static IEnumerator Wait(float seconds)
        {
            // Time.time is scaled game time, and polling every half second means a wait can
            // overrun by up to 0.5 s and ends within 0.5 s of Events.Stop.
            float end = Time.time + seconds;
            while (Time.time < end && !Events.Stop) yield return new WaitForSeconds(0.5f);
        }

        private static int PickClip(int tier)
        {
            double[] w = new double[Clips.Count];
            for (int i = 0; i < w.Length; i++)
            {
                bool longClip = ClipNames[i].Contains("long") || ClipNames[i].Contains("in_static");
                w[i] = (tier >= 6 && longClip) ? 2.0 : 1.0;
            }
            // Weighted pick: with weights 1, 2, 1 the sum is 4; r = 2.5 drops to 1.5 after the
            // first weight and to -0.5 after the second, so index 1 is chosen.
            double r = R.NextDouble() * w.Sum();
            for (int i = 0; i < w.Length; i++)
            {
                r -= w[i];
                if (r <= 0) return i;
            }
            return w.Length - 1;
        }
    }
}
