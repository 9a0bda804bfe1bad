/*
 * Plays the part of the game and its loader, which are not to be had here: loads the plugin as the
 * loader does, fires each weapon named on the command line as a burst through
 * FVRFireArm.PlayAudioEvent and prints what the sound manager played, then unloads the plugin and
 * fires the first weapon once more.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace M60Sound
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- ItemID:ObjectName:Environment ...");
                return 2;
            }
            GameObject loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();
            List<FVRFireArm> weapons = new List<FVRFireArm>();
            foreach (string arg in args)
            {
                // Each weapon stands at its own position, with its environment's volume registered there.
                string[] parts = arg.Split(':');
                FVRFireArm weapon = new GameObject(parts[1]).AddComponent<FVRFireArm>();
                if (parts[0].Length > 0) weapon.ObjectWrapper = new FVRObject { ItemID = parts[0] };
                weapon.transform.position = new Vector3(weapons.Count, 0f, 0f);
                if (parts[2].Length > 0) SM.Environments[weapon.transform.position] = (FVRSoundEnvironment)Enum.Parse(typeof(FVRSoundEnvironment), parts[2]);
                AudioEvent shot = new AudioEvent { VolumeRange = new Vector2(0.8f, 0.9f + 0.05f * weapons.Count), PitchRange = new Vector2(0.97f, 1.03f) };
                shot.Clips.Add(AudioClip.Create(parts[1] + "_Shot", 4800, 1, 48000, false));
                weapon.AudioClipSet = new FVRFirearmAudioSet { Shots_Main = shot };
                weapons.Add(weapon);
            }
            // Three shots 0.1 s apart, then one more after a 0.5 s pause; bursts start 1 s apart.
            for (int i = 0; i < weapons.Count; i++)
                foreach (float gap in new float[] { 1f, 0.1f, 0.1f, 0.5f }) Fire(args[i], weapons[i], gap);
            UnityEngine.Object.Destroy(loader);
            Console.WriteLine("Plugin unloaded.");
            Fire(args[0], weapons[0], 1f);
            return 0;
        }

        static void Fire(string name, FVRFireArm weapon, float gap)
        {
            Time.unscaledTime += gap;
            weapon.PlayAudioEvent(FirearmAudioEventType.Shots_Main, 1f);
            AudioEvent played = SM.Played[SM.Played.Count - 1];
            Console.WriteLine(name + " at " + Time.unscaledTime.ToString("F1") + " s: " + played.Clips[0].name + " volume " + played.VolumeRange + " pitch " + played.PitchRange);
        }
    }
}
