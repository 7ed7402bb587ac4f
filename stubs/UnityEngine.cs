// Stand-in for the Unity engine, which is not here: only the members that the plug-in and the example
// host call. It does the engine's plain part for real: components wake (Awake) when added to an active
// object or when their object is activated, Destroy runs OnDestroy, and InvokeRepeating calls a method
// on a timer until CancelInvoke.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Unity destroys at the end of the frame; here OnDestroy runs on each component at once.
        public static void Destroy(Object obj)
        {
            if (!(obj is GameObject go)) return;
            foreach (Component component in go.Components.ToList()) SendMessage(component, "OnDestroy");
            go.Components.Clear();
        }

        // Unity calls its messages (Awake, OnDestroy, invoked methods) by name, public or not.
        internal static void SendMessage(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            if (_active) component.Wake();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            _active = value;
            if (value) foreach (Component component in Components.ToList()) component.Wake();
        }
    }

    public class Component : Object
    {
        private bool _awake;

        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // A component wakes once, the first time its object is active.
        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            SendMessage(this, "Awake");
        }
    }

    public class MonoBehaviour : Component
    {
        private readonly List<KeyValuePair<string, Timer>> _invokes = new List<KeyValuePair<string, Timer>>();

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            var timer = new Timer(_ => SendMessage(this, methodName), null, TimeSpan.FromSeconds(time), TimeSpan.FromSeconds(repeatRate));
            lock (_invokes) _invokes.Add(new KeyValuePair<string, Timer>(methodName, timer));
        }

        public void CancelInvoke(string methodName)
        {
            lock (_invokes)
            {
                foreach (var invoke in _invokes.Where(i => i.Key == methodName)) invoke.Value.Dispose();
                _invokes.RemoveAll(i => i.Key == methodName);
            }
        }
    }

    public class Sprite : Object { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    // Keeps the Euler angles it was made from, wrapped to 0..360 as Unity reports them; the plug-in
    // needs no other rotation maths.
    public struct Quaternion
    {
        public Vector3 eulerAngles { get; private set; }

        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { eulerAngles = new Vector3(Wrap(x), Wrap(y), Wrap(z)) };

        private static float Wrap(float angle) => (angle % 360f + 360f) % 360f;
    }
}
