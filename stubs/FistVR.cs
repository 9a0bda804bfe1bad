/*
 * Stand-in for the game's types, which are not to be had here. A firearm plays its main shot by
 * handing the event and its muzzle position to the sound manager in one call; the sound manager
 * records what it plays and answers the sound environment of the volumes registered with it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FirearmAudioEventType { Shots_Main }

    public enum FVRSoundEnvironment { Inside, OpenField, ConcreteOpen, Plains, Desert, ConcreteReverb, ConcreteHall, Water }

    public sealed class FVRObject { public string ItemID; }

    public sealed class FVRFirearmAudioSet { public AudioEvent Shots_Main; }

    public sealed class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
        public Vector2 VolumeRange = new Vector2(1f, 1f), PitchRange = new Vector2(1f, 1f);
        public void SetLengthRange() { }
    }

    public class FVRFireArm : MonoBehaviour
    {
        public FVRObject ObjectWrapper;
        public FVRFirearmAudioSet AudioClipSet;
        public Transform GetMuzzle() { return transform; }
        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod)
        {
            if (eType == FirearmAudioEventType.Shots_Main) SM.Play(AudioClipSet.Shots_Main, GetMuzzle().position);
        }
    }

    public static class SM
    {
        /// <summary>
        /// Each played event, copied with its ranges as they were when it played.
        /// </summary>
        public static readonly List<AudioEvent> Played = new List<AudioEvent>();
        /// <summary>
        /// The sound-environment volumes, keyed by the position each one holds.
        /// </summary>
        public static readonly Dictionary<Vector3, FVRSoundEnvironment> Environments = new Dictionary<Vector3, FVRSoundEnvironment>();
        public static void Play(AudioEvent sound, Vector3 position)
        {
            Played.Add(new AudioEvent { Clips = sound.Clips, VolumeRange = sound.VolumeRange, PitchRange = sound.PitchRange });
        }
        public static FVRSoundEnvironment GetSoundEnvironment(Vector3 position)
        {
            FVRSoundEnvironment env;
            if (!Environments.TryGetValue(position, out env)) throw new InvalidOperationException("No sound environment volume holds " + position.x + ", " + position.y + ", " + position.z);
            return env;
        }
    }
}
