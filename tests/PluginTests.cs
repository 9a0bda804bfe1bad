/*
 * One test a job of the plugin, run as the host runs it: the plugin added to a GameObject, shots
 * fired through the patched FVRFireArm.PlayAudioEvent and read from the stand-in sound manager,
 * the plugin destroyed. The bundled recordings are silent, so Mix.Load's result is filled with
 * 0.1 to make levels visible; Missing makes it throw instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M60Sound
{
    /// <summary>
    /// The tests share static state (SM.Played, SM.Environments, Time.unscaledTime, Missing and the
    /// config file on disk), so the assembly turns off parallel runs. Each test also swaps
    /// Console.Out to read the plugin's log.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// A test sets this before Load to make the Mix.Load postfix throw, and Dispose clears it.
        /// </summary>
        internal static bool Missing;
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        GameObject loader;
        /// <summary>
        /// Positions start at 1 and rise with each weapon, so every weapon in one test has its own
        /// Vector3 key in SM.Environments.
        /// </summary>
        int weapons;

        /// <summary>
        /// As a module initializer this runs before any test in the assembly, so every Mix.Load
        /// call in both test classes goes through Loaded.
        /// </summary>
        [ModuleInitializer]
        internal static void PatchLoad()
        {
            new Harmony("tests").Patch(AccessTools.Method(typeof(Mix), "Load"), postfix: new HarmonyMethod(typeof(PluginTests), "Loaded"));
        }
        /// <summary>
        /// Harmony postfix that fills the returned array in place, so the caller gets 0.1 in every
        /// sample. When Missing is set, the exception message is the resource name, which
        /// FailedLoadLeavesShotsUntouched expects to be Room0.
        /// </summary>
        static void Loaded(string name, float[] __result)
        {
            if (Missing) throw new IOException(name);
            for (int i = 0; i < __result.Length; i++) __result[i] = 0.1f;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so the log starts empty; the environments are
        /// cleared because the position keys repeat across tests.
        /// </summary>
        public PluginTests() { Console.SetOut(log); SM.Environments.Clear(); }

        /// <summary>
        /// Destroying the loader runs the plugin's OnDestroy through the stub.
        /// UnloadRestoresOwnSoundAndFreesClips nulls loader first so OnDestroy is not called a
        /// second time.
        /// </summary>
        public void Dispose()
        {
            if (loader != null) UnityEngine.Object.Destroy(loader);
            Missing = false;
            File.Delete("BepInEx/config/dorritor.m60sound.cfg");
            Console.SetOut(console);
        }

        /// <summary>
        /// The file must exist before AddComponent, because the BaseUnityPlugin constructor reads
        /// it as the component is made; an empty string leaves every bound setting at its default.
        /// </summary>
        void Load(string config)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/dorritor.m60sound.cfg", config);
            loader = new GameObject("loader");
            loader.AddComponent<Plugin>();
        }

        /// <summary>
        /// A null itemId leaves ObjectWrapper null. A null env registers no volume at the weapon's
        /// position, so the stub's GetSoundEnvironment throws for it. An unreplaced shot plays a
        /// clip named after the GameObject, e.g. "M60_Shot".
        /// </summary>
        FVRFireArm Weapon(string itemId, string name, FVRSoundEnvironment? env)
        {
            FVRFireArm weapon = new GameObject(name).AddComponent<FVRFireArm>();
            if (itemId != null) weapon.ObjectWrapper = new FVRObject { ItemID = itemId };
            weapon.transform.position = new Vector3(++weapons, 0f, 0f);
            if (env != null) SM.Environments[weapon.transform.position] = env.Value;
            AudioEvent shot = new AudioEvent { VolumeRange = new Vector2(0.8f, 1f), PitchRange = new Vector2(0.9f, 1.1f) };
            shot.Clips.Add(AudioClip.Create(name + "_Shot", 1, 1, 48000, false));
            weapon.AudioClipSet = new FVRFirearmAudioSet { Shots_Main = shot };
            return weapon;
        }

        /// <summary>
        /// The clock is set to an absolute time rather than advanced, so each assertion names its
        /// exact time; the last SM.Played entry is the copy the stub made for this shot.
        /// </summary>
        static AudioEvent Fire(FVRFireArm weapon, float time)
        {
            Time.unscaledTime = time;
            weapon.PlayAudioEvent(FirearmAudioEventType.Shots_Main, 1f);
            return SM.Played.Last();
        }

        static string Clip(FVRFireArm weapon, float time) { return Fire(weapon, time).Clips[0].name; }

        /// <summary>
        /// Counts matching log lines, so a test can check that a message was logged exactly once.
        /// </summary>
        int Count(string text) { return log.ToString().Split('\n').Count(line => line.Contains(text)); }

        [Fact]
        public void LoadRendersEveryClipAndPatches()
        {
            Load("");
            Assert.Contains("[Info:M60 Sound Mod] M60 audio ready. Version 1.0.0 loaded 20 sounds in 3 environments.", log.ToString());
            Assert.Equal("M60_Open0_Open", Clip(Weapon("M60", "M60", FVRSoundEnvironment.OpenField), 1f));
        }

        [Fact]
        public void FailedLoadLeavesShotsUntouched()
        {
            Missing = true;
            Load("");
            // Exactly one error names Room0 and no ready message follows, so the weapon keeps its
            // own clip.
            Assert.Equal(1, Count("[Error:M60 Sound Mod] System.IO.IOException: Room0"));
            Assert.DoesNotContain("ready", log.ToString());
            Assert.Equal("M60_Shot", Clip(Weapon("M60", "M60", FVRSoundEnvironment.OpenField), 1f));
        }

        [Fact]
        public void SettingsChangeWhatPlays()
        {
            // AdditionalIDs has empty items and padding around My_Gun, and the weapon with ItemID
            // my_gun still matches; the weapon named My-Gun with no ItemID does not.
            Load("[Variants]\nAdditionalIDs = , My_Gun ,\n[Mix]\nGain = 2\nRecording = Room\nOutdoorBoostDb = NaN\n");
            AudioEvent played = Fire(Weapon("my_gun", "Gun", FVRSoundEnvironment.OpenField), 1f);
            Assert.Equal("M60_Open0_Open", played.Clips[0].name);
            // 14880 samples is the Room recording length, as
            // RenderPicksRecordingByStyleAndClampsBoost shows for every zone.
            Assert.Equal(14880, played.Clips[0].Data.Length);
            // With OutdoorBoostDb NaN, the level is 0.1 times 10^(2.5/20), about 0.1334, the same
            // as a 2.5 dB boost.
            Assert.Equal(0.1f * (float)Math.Pow(10, 2.5 / 20), played.Clips[0].Data[0], 5);
            // Gain 2 does not double the original upper volume of 1; the result is 1.25.
            Assert.Equal(1.25f, played.VolumeRange.y, 5);
            Assert.Equal("My-Gun_Shot", Clip(Weapon(null, "My-Gun", FVRSoundEnvironment.OpenField), 2f));
        }

        [Fact]
        public void GainIsClampedAndNaNCountsAsOne()
        {
            Load("[Mix]\nGain = NaN\n");
            // A NaN gain leaves the upper volume at 1.
            Assert.Equal(1f, Fire(Weapon("M60", "M60", FVRSoundEnvironment.OpenField), 1f).VolumeRange.y);
            // The first plugin is destroyed before a second one loads with the new setting.
            UnityEngine.Object.Destroy(loader);
            Load("[Mix]\nGain = -1\n");
            // A gain of -1 gives 0, not a negative volume.
            Assert.Equal(0f, Fire(Weapon("M60", "M60", FVRSoundEnvironment.OpenField), 1f).VolumeRange.y);
        }

        [Fact]
        public void ReplacesOnlyM60AndLogsEachMatchOnce()
        {
            Load("");
            FVRFireArm byName = Weapon("SomeMod_Gun", "M60_E4(Clone)", FVRSoundEnvironment.OpenField);
            Assert.Equal("M60_Open0_Open", Clip(byName, 1f));
            // After a 1 s gap this shot opens a new burst and takes the next opening recording,
            // Open1.
            Assert.Equal("M60_Open1_Open", Clip(byName, 2f));
            Assert.Equal("M60_Open0_Open", Clip(Weapon("MK43 Mod 0", "Gun", FVRSoundEnvironment.OpenField), 1f));
            Assert.Equal("AK47_Shot", Clip(Weapon("AK47", "AK47", FVRSoundEnvironment.OpenField), 1f));
            // The weapon fired twice but its match is logged once.
            Assert.Equal(1, Count("M60 audio matched M60_E4(Clone)"));
            Assert.Equal(1, Count("M60 audio matched MK43 Mod 0"));
        }

        [Fact]
        public void BurstOrderIsKeptPerWeapon()
        {
            Load("");
            // Each weapon keeps its own sequence: second opens with Open0 at 1.15 s while first
            // goes on with Run0 and Run1, and after first's 0.5 s pause it opens again with Open1.
            FVRFireArm first = Weapon("M60", "M60", FVRSoundEnvironment.OpenField), second = Weapon("M60", "M60", FVRSoundEnvironment.OpenField);
            Assert.Equal("M60_Open0_Open", Clip(first, 1f));
            Assert.Equal("M60_Run0_Open", Clip(first, 1.1f));
            Assert.Equal("M60_Open0_Open", Clip(second, 1.15f));
            Assert.Equal("M60_Run1_Open", Clip(first, 1.2f));
            Assert.Equal("M60_Open1_Open", Clip(first, 1.7f));
        }

        [Fact]
        public void ZoneComesFromEnvironmentElseInsideWithOneWarning()
        {
            Load("");
            // ConcreteHall gives the Partial mix. For the weapon with no volume, the stub throws,
            // the Inside mix plays, and the warning appears once over two shots.
            Assert.Equal("M60_Open0_Partial", Clip(Weapon("M60", "M60", FVRSoundEnvironment.ConcreteHall), 1f));
            FVRFireArm nowhere = Weapon("M60", "M60", null);
            Assert.Equal("M60_Open0_Inside", Clip(nowhere, 1f));
            Assert.Equal("M60_Open1_Inside", Clip(nowhere, 2f));
            Assert.Equal(1, Count("[Warning:M60 Sound Mod] Sound environment unavailable. Using indoor mix."));
        }

        [Fact]
        public void LevelTakesOriginalPitchAndVolumeTimesGain()
        {
            Load("[Mix]\nGain = 0.5\n");
            AudioEvent played = Fire(Weapon("M60", "M60", FVRSoundEnvironment.OpenField), 1f);
            // The weapon's (0.8, 1) volume range times gain 0.5 gives (0.40, 0.50), and the pitch
            // range stays the weapon's own (0.9, 1.1).
            Assert.Equal("(0.40, 0.50)", played.VolumeRange.ToString());
            Assert.Equal("(0.90, 1.10)", played.PitchRange.ToString());
        }

        static AudioEvent wrapped;
        public static AudioEvent Wrap(AudioEvent sound, FVRFireArm source) { wrapped = sound; return sound; }
        /// <summary>
        /// Acts like another mod's transpiler: after each load of Shots_Main it pushes the firearm
        /// and calls Wrap, so the event passes through an AudioEvent(AudioEvent, FVRFireArm) method
        /// before SM.Play.
        /// </summary>
        static IEnumerable<CodeInstruction> OtherMod(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction code in instructions)
            {
                yield return code;
                if (code.opcode != OpCodes.Ldfld || ((FieldInfo)code.operand).Name != "Shots_Main") continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PluginTests), "Wrap"));
            }
        }

        [Fact]
        public void InsertsAfterAnotherModsWrapper()
        {
            // This patch goes on before the plugin loads, so the plugin meets the wrapper already
            // in place. Wrap still receives the weapon's own event, while the plugin's clip plays.
            // The finally block removes the patch so later tests do not see it.
            Harmony other = new Harmony("local.examplemodder.m16audio");
            other.Patch(AccessTools.Method(typeof(FVRFireArm), "PlayAudioEvent"), transpiler: new HarmonyMethod(typeof(PluginTests), "OtherMod"));
            try
            {
                Load("");
                FVRFireArm weapon = Weapon("M60", "M60", FVRSoundEnvironment.OpenField);
                Assert.Equal("M60_Open0_Open", Clip(weapon, 1f));
                Assert.Same(weapon.AudioClipSet.Shots_Main, wrapped);
            }
            finally { other.UnpatchAll(other.Id); }
        }

        [Fact]
        public void UnloadRestoresOwnSoundAndFreesClips()
        {
            Load("");
            FVRFireArm weapon = Weapon("M60", "M60", FVRSoundEnvironment.OpenField);
            AudioClip clip = Fire(weapon, 1f).Clips[0];
            // After unload, the weapon plays its own clip again, SelectSound hands the event back
            // unchanged, and the stub's Destroy has nulled the samples of the replacement clip.
            UnityEngine.Object.Destroy(loader);
            loader = null;
            Assert.Equal("M60_Shot", Clip(weapon, 2f));
            Assert.Same(weapon.AudioClipSet.Shots_Main, Plugin.SelectSound(weapon.AudioClipSet.Shots_Main, weapon));
            Assert.Null(clip.Data);
        }
    }
}
