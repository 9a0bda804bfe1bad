/*
 * The rules the jobs rest on: name matching, shot order, zones, rendering, resource loading and
 * the patch site search.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using FistVR;
using HarmonyLib;
using Xunit;

namespace M60Sound
{
    /// <summary>
    /// These call the plugin's static helpers without loading the plugin, but the Mix.Load postfix
    /// from PluginTests covers this class too, which is why rendered samples read 0.1.
    /// </summary>
    public sealed class RuleTests
    {
        [Fact]
        public void MatchesBuiltInVariantsInAnySpelling()
        {
            // Case, separators, a "(Clone)" suffix and surrounding spaces do not stop a match.
            foreach (string name in new[] { "M60", "m60-e4(Clone)", "M60_D", "MK43 Mod 1", " mk43mod0 " }) Assert.True(Routing.Matches(name), name);
            // Null, empty, M60E7 and MK43 Mod 2 do not match.
            foreach (string name in new[] { null, "", "M60E7", "M16", "MK43 Mod 2" }) Assert.False(Routing.Matches(name), name);
        }

        [Fact]
        public void SequenceOpensRunsWrapsAndReopensOnBackwardsClock()
        {
            Routing.Sequence sequence = new Routing.Sequence();
            Assert.Equal(0, sequence.Index(0f));
            // After the opening at 0 s, seventeen shots 0.1 s apart give indices 4 through 19 and
            // then 4 again, so the run wraps back to its first run index.
            int[] run = Enumerable.Range(1, 17).Select(i => sequence.Index(i * 0.1f)).ToArray();
            Assert.Equal(Enumerable.Range(4, 16).Concat(new[] { 4 }), run);
            // Openings count 1, 2, 3 and wrap to 0. The jump from 1.7 s to 2 s, the step back to 1
            // s, the 0.3 s gap to 1.3 s and the jump to 5 s each start a new opening.
            Assert.Equal(new[] { 1, 2, 3, 0 }, new[] { 2f, 1f, 1.3f, 5f }.Select(sequence.Index));
        }

        [Fact]
        public void EnvironmentGroupsIntoZones()
        {
            foreach (FVRSoundEnvironment env in new[] { FVRSoundEnvironment.OpenField, FVRSoundEnvironment.ConcreteOpen, FVRSoundEnvironment.Plains, FVRSoundEnvironment.Desert })
                Assert.Equal(Zone.Open, Mix.EnvironmentFor(env));
            foreach (FVRSoundEnvironment env in new[] { FVRSoundEnvironment.ConcreteReverb, FVRSoundEnvironment.ConcreteHall, FVRSoundEnvironment.Water })
                Assert.Equal(Zone.Partial, Mix.EnvironmentFor(env));
            Assert.Equal(Zone.Inside, Mix.EnvironmentFor(FVRSoundEnvironment.Inside));
            // An undefined environment value falls back to Inside.
            Assert.Equal(Zone.Inside, Mix.EnvironmentFor((FVRSoundEnvironment)99));
        }

        [Fact]
        public void RenderPicksRecordingByStyleAndClampsBoost()
        {
            // Auto gives the 14880-sample recording to the first two entries and the 10080-sample
            // one to the third; style names match in any case.
            Assert.Equal(new[] { 14880, 14880, 10080 }, Mix.Render(0, 2.5f, "Auto").Select(zone => zone.Length));
            Assert.Equal(new[] { 14880, 14880, 14880 }, Mix.Render(0, 2.5f, "room").Select(zone => zone.Length));
            Assert.Equal(new[] { 10080, 10080, 10080 }, Mix.Render(0, 2.5f, "CLOSE").Select(zone => zone.Length));
            // A 10 dB request yields 0.1 times 10^0.2, the level of 4 dB, while -1 leaves the
            // level at 0.1 as 0 dB would.
            Assert.Equal(0.1f * (float)Math.Pow(10, 0.2), Mix.Render(0, 10f, "Auto")[2][0], 5);
            Assert.Equal(0.1f, Mix.Render(0, -1f, "Auto")[2][0], 5);
        }

        [Fact]
        public void LoadRejectsMissingOrWrongSizedResource()
        {
            // Room20 has no resource, and Room0 exists but does not hold 10080 samples.
            Assert.Throws<IOException>(() => Mix.Load("Room20", 14880));
            Assert.Throws<IOException>(() => Mix.Load("Room0", 10080));
        }

        [Fact]
        public void InsertAudioThrowsOnNoSiteOrTwo()
        {
            CodeInstruction[] site = { new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(FVRFirearmAudioSet), "Shots_Main")), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FVRFireArm), "GetMuzzle")) };
            // A call that is not an AudioEvent(AudioEvent, FVRFireArm) wrapper ends the walk.
            CodeInstruction[] blocked = { site[0], new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Routing), "Matches")), site[1], site[2] };
            // ToList enumerates the whole result, so any throw happens inside Assert.Throws even
            // if InsertAudio yields lazily.
            Assert.Throws<InvalidOperationException>(() => Plugin.InsertAudio(blocked).ToList());
            // Two copies of the site give two matching sites, which also throws.
            Assert.Throws<InvalidOperationException>(() => Plugin.InsertAudio(site.Concat(site)).ToList());
        }
    }
}
