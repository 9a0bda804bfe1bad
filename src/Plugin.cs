/*
 * Renders each bundled shot recording into three zone mixes, turns them into audio events at
 * startup, and patches the firearm's audio playback so its main-shot event passes through
 * SelectSound. SelectSound matches the weapon by item ID or object name, asks that weapon's
 * Sequence for a clip index, and takes the mix for the sound environment at the weapon's position.
 * It then copies the original event's volume and pitch ranges onto the chosen event. Shared state
 * lives on the static active instance, which Awake sets only after every clip loads and the patch
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace M60Sound
{
    public enum Zone { Inside, Partial, Open }

    public static class Mix
    {
        /// <summary>
        /// Any environment not listed here, including future enum values, falls back to the indoor
        /// mix.
        /// </summary>
        public static Zone EnvironmentFor(FVRSoundEnvironment env)
        {
            switch (env)
            {
                case FVRSoundEnvironment.OpenField:
                case FVRSoundEnvironment.ConcreteOpen:
                case FVRSoundEnvironment.Plains:
                case FVRSoundEnvironment.Desert:
                    return Zone.Open;
                case FVRSoundEnvironment.ConcreteReverb:
                case FVRSoundEnvironment.ConcreteHall:
                case FVRSoundEnvironment.Water:
                    return Zone.Partial;
                default:
                    return Zone.Inside;
            }
        }
        // Raw S16LE mono 48 kHz. The open zone uses the close recording unless
        // Room is chosen. The boost lifts the level per zone and the loudest
        // samples are soft-clipped.
        public static float[] Load(string name, int frames)
        {
            using (Stream stream = typeof(Mix).Assembly.GetManifestResourceStream(name + ".pcm"))
            {
                // Each 16-bit sample takes two bytes, so a resource of any other size is rejected.
                if (stream == null || stream.Length != frames * 2) throw new IOException(name);
                BinaryReader reader = new BinaryReader(stream); float[] data = new float[frames];
                for (int i = 0; i < frames; i++) data[i] = reader.ReadInt16() / 32768f;
                return data;
            }
        }
        public static float[][] Render(int index, float boost, string style)
        {
            float[] room = Load("Room" + index, 14880);
            float[] close = Load("Close" + index, 10080);
            // NaN falls back to 2.5 dB; other values are clamped to 0 to 4 dB.
            float safeBoost = Single.IsNaN(boost) ? 2.5f : Math.Min(4f, Math.Max(0f, boost));
            float[][] result = new float[3][];
            for (int zone = 0; zone < 3; zone++)
            {
                // Close style uses the close recording everywhere and Room style uses the room
                // recording everywhere; any other style, such as Auto, uses close only for the open
                // zone.
                float[] source = String.Equals(style, "Close", StringComparison.OrdinalIgnoreCase) ||
                    zone == (int)Zone.Open && !String.Equals(style, "Room", StringComparison.OrdinalIgnoreCase) ? close : room;
                // The gain in dB is zone × boost / 2, so at 2.5 dB Inside gets ×1, Partial gets
                // 10^0.0625 ≈ 1.155 (+1.25 dB) and Open gets 10^0.125 ≈ 1.334 (+2.5 dB).
                float gain = (float)Math.Pow(10.0, zone * safeBoost / 40f);
                float[] data = new float[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    float sample = source[i] * gain, magnitude = Math.Abs(sample);
                    // Blend is 0 up to sample 2448, rises linearly to 1 at sample 3504, then stays
                    // at 1.
                    float blend = Math.Max(0f, Math.Min(1f, (i - 2448) / 1056f));
                    // The smoothstep curve lowers the ceiling from 0.69 to 0.24 across that span;
                    // the knee sits at 78% of the ceiling, e.g. 0.538 at the start.
                    float ceiling = 0.69f - 0.45f * blend * blend * (3f - 2f * blend), knee = ceiling * 0.78f;
                    // Above the knee, tanh compresses the excess so the magnitude approaches but
                    // never passes the ceiling, and the sign is kept.
                    data[i] = magnitude <= knee ? sample : Math.Sign(sample) * (knee + (ceiling - knee) * (float)Math.Tanh((magnitude - knee) / (ceiling - knee)));
                }
                result[zone] = data;
            }
            return result;
        }
    }

    [BepInPlugin("dorritor.m60sound", "M60 Sound Mod", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "dorritor.m60sound";
        HashSet<string> extra = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SelectSound is static and reads all state through this instance; while it is null every
        /// shot keeps its original sound.
        /// </summary>
        static Plugin active;
        ConfigEntry<float> gain;
        Harmony harmony;
        /// <summary>
        /// Ensures the missing-environment warning is logged once per plugin instance.
        /// </summary>
        bool zoneWarning;
        /// <summary>
        /// Indexed as [zone, clip index], with zone in Zone enum order, matching Render's output.
        /// </summary>
        AudioEvent[,] sounds = new AudioEvent[3, Routing.Total];
        /// <summary>
        /// Keyed by Unity instance ID, so each weapon object keeps its own shot timing.
        /// </summary>
        Dictionary<int, Routing.Sequence> streams = new Dictionary<int, Routing.Sequence>();
        HashSet<string> logged = new HashSet<string>();
        bool Matches(string id)
        {
            // Extra IDs only have "(Clone)" removed and are trimmed; unlike the built-in names,
            // dashes and spaces still count, but case does not.
            return Routing.Matches(id) || !String.IsNullOrEmpty(id) && extra.Count > 0 && extra.Contains(id.Replace("(Clone)", "").Trim());
        }

        void Awake()
        {
            try
            {
                // Blank entries between commas are skipped.
                foreach (string id in Config.Bind("Variants", "AdditionalIDs", "", "Comma-separated exact item IDs for custom M60 variants. Restart after changing.").Value.Split(','))
                    if (id.Trim().Length > 0) extra.Add(id.Trim());
                gain = Config.Bind("Mix", "Gain", 1f, "Volume multiplier (0 to 1.25).");
                string recording = Config.Bind("Mix", "Recording", "Auto", "Auto, Room or Close. Restart after changing.").Value;
                float boost = Config.Bind("Mix", "OutdoorBoostDb", 2.5f, "Extra outdoor level in dB (0 to 4). Restart after changing.").Value;
                // Every clip is built before patching, so a missing or wrong-sized resource throws
                // into the catch below, and active stays null.
                for (int i = 0; i < Routing.Total; i++)
                {
                    float[][] rendered = Mix.Render(i, boost, recording);
                    for (int zone = 0; zone < 3; zone++) sounds[zone, i] = LoadClip(Routing.Resource(i) + "_" + (Zone)zone, rendered[zone]);
                }
                harmony = new Harmony(Id);
                // The transpiler is ordered after the other listed patch and at the lowest
                // priority, so any wrapper that patch inserts is already present when InsertAudio
                // scans.
                harmony.Patch(AccessTools.Method(typeof(FVRFireArm), "PlayAudioEvent", new Type[] { typeof(FirearmAudioEventType), typeof(float) }), transpiler: new HarmonyMethod(typeof(Plugin), "InsertAudio") { after = new [] { "local.examplemodder.m16audio" }, priority = Priority.Last });
                active = this;
                Logger.LogInfo("M60 audio ready. Version 1.0.0 loaded " + Routing.Total + " sounds in 3 environments.");
            }
            catch (Exception e) { Logger.LogError(e); }
        }

        static AudioEvent LoadClip(string id, float[] data)
        {
            // Mono at 48000 Hz matches the PCM format Load reads.
            AudioClip clip = AudioClip.Create("M60_" + id, data.Length, 1, 48000, false);
            if (!clip.SetData(data, 0)) throw new IOException("AudioClip.SetData " + id);
            // Keeps the clip out of the hierarchy and out of scene saving and unused-asset
            // unloading; OnDestroy frees it.
            clip.hideFlags = HideFlags.HideAndDontSave;
            AudioEvent sound = new AudioEvent { Clips = new List<AudioClip> { clip } };
            sound.SetLengthRange();
            return sound;
        }


        Zone At(FVRFireArm source)
        {
            // Any failure while querying the environment falls back to the indoor mix.
            try { return Mix.EnvironmentFor(SM.GetSoundEnvironment(source.transform.position)); }
            catch (Exception e) { if (!zoneWarning) { Logger.LogWarning("Sound environment unavailable. Using indoor mix. " + e.Message); zoneWarning = true; } return Zone.Inside; }
        }


        // Insert after the main-shot sound load and after any static
        // AudioEvent wrappers that other mods already placed there.
        public static IEnumerable<CodeInstruction> InsertAudio(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo mainShots = AccessTools.Field(typeof(FVRFirearmAudioSet), "Shots_Main");
            int insertAfter = -1;
            // For each load of Shots_Main, walk the following ldarg.0/call pairs; static
            // AudioEvent(AudioEvent, FVRFireArm) wrappers are stepped over, and any other call
            // ends the walk for that load.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld || !mainShots.Equals(code[i].operand)) continue;
                for (int j = i + 1; j + 1 < code.Count && code[j].opcode == OpCodes.Ldarg_0; j += 2)
                {
                    MethodInfo method = code[j + 1].operand as MethodInfo;
                    if (method == null) break;
                    if (method.Name == "GetMuzzle")
                    {
                        // A second matching site throws rather than patching one of them.
                        if (insertAfter != -1) throw new InvalidOperationException("Ambiguous main sound");
                        // Points at the instruction just before the GetMuzzle ldarg.0: the
                        // Shots_Main load or the last wrapper call.
                        insertAfter = j - 1;
                        break;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (!method.IsStatic || method.ReturnType != typeof(AudioEvent) || parameters.Length != 2 ||
                        parameters[0].ParameterType != typeof(AudioEvent) || parameters[1].ParameterType != typeof(FVRFireArm)) break;
                }
            }
            if (insertAfter < 0) throw new InvalidOperationException("H3VR main audio hook not found");
            // With the AudioEvent on the stack, pushing this and calling SelectSound(AudioEvent,
            // FVRFireArm) returns an AudioEvent, leaving the stack shape unchanged for GetMuzzle.
            code.Insert(insertAfter + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(insertAfter + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), "SelectSound")));
            return code;
        }

        public static AudioEvent SelectSound(AudioEvent original, FVRFireArm source)
        {
            if (active == null || original == null || source == null) return original;
            try
            {
                // The item ID is tried first; the GameObject name is the fallback when there is no
                // wrapper or the ID does not match.
                string id = source.ObjectWrapper == null ? null : source.ObjectWrapper.ItemID;
                if (!active.Matches(id))
                {
                    id = source.gameObject.name;
                    if (!active.Matches(id)) return original;
                }
                if (active.logged.Add(id)) active.Logger.LogInfo("M60 audio matched " + id);
                int weapon = source.GetInstanceID();
                Routing.Sequence sequence;
                // Once 256 weapons are tracked the whole map is emptied, which restarts every
                // weapon's sequence at an opening clip.
                if (!active.streams.TryGetValue(weapon, out sequence)) { if (active.streams.Count >= 256) active.streams.Clear(); active.streams[weapon] = sequence = new Routing.Sequence(); }
                // Unscaled time keeps the opening-or-run choice independent of the game's time
                // scale.
                int index = sequence.Index(Time.unscaledTime);
                // The chosen event is shared by every matching weapon, so its ranges are
                // overwritten on each shot.
                AudioEvent selected = active.sounds[(int)active.At(source), index]; float userGain = active.gain.Value;
                // Gain is clamped to 0 to 1.25 and NaN counts as 1; a configured 1.5 scales the
                // original volume range by 1.25.
                selected.VolumeRange = original.VolumeRange * (Single.IsNaN(userGain) ? 1f : Mathf.Clamp(userGain, 0f, 1.25f));
                selected.PitchRange = original.PitchRange;
                return selected;
            }
            catch (Exception e) { active.Logger.LogError(e); active = null; return original; }
        }

        void OnDestroy()
        {
            if (active == this) active = null;
            if (harmony != null) harmony.UnpatchSelf();
            // Slots can be null when Awake failed partway, so only built events have their clip
            // destroyed.
            foreach (AudioEvent sound in sounds) if (sound != null) UnityEngine.Object.Destroy(sound.Clips[0]);
        }
    }
}
