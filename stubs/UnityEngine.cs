/*
 * Stand-in for the Unity engine, which is not to be had here: only the members the plugin and the
 * other stand-ins call. AddComponent calls Awake and destroying a GameObject calls OnDestroy of its
 * components, as Unity does; the frame clock is set by whoever plays the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        public string name;
        public HideFlags hideFlags;
        public int GetInstanceID() { return id; }
        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the frame and makes the object
        /// compare equal to null afterwards, this stub calls OnDestroy at once and leaves the
        /// object non-null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null) foreach (Component component in gameObject.components) Call(component, "OnDestroy");
            // A destroyed clip gives up its samples.
            AudioClip clip = obj as AudioClip;
            if (clip != null) clip.Data = null;
        }
        internal static void Call(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(component, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();
        public GameObject(string name) { this.name = name; }
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform { public Vector3 position; }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public override string ToString() { return String.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public sealed class AudioClip : Object
    {
        public float[] Data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, Data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples + data.Length > Data.Length) return false;
            Array.Copy(data, 0, Data, offsetSamples, data.Length);
            return true;
        }
    }

    /// <summary>
    /// A settable field, not Unity's read-only engine-driven property, so callers advance the clock
    /// by hand.
    /// </summary>
    public static class Time { public static float unscaledTime; }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }
}
