// Stand-in for Unity's UnityEngine assembly (the engine can't run here): the object model and
// coroutines, with Unity's signatures for just what this project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && !exists.destroyed;
        }

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components) { component.destroyed = true; }
            }
        }

        // The stand-in loads no scenes, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) { EngineHost.behaviours.Add(behaviour); }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        // As in Unity, the routine runs at once up to its first yield, then once a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) { EngineHost.coroutines.Add(coroutine); }
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        double wait_until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        // One step up to the next yield; false once the routine has ended or its owner is destroyed.
        internal bool Step()
        {
            if (!owner) { return false; }
            if (EngineHost.time < wait_until) { return true; }

            while (routines.Count > 0)
            {
                if (!routines.Peek().MoveNext()) { routines.Pop(); continue; }

                object current = routines.Peek().Current;
                if (current is IEnumerator nested) { routines.Push(nested); continue; }
                if (current is WaitForSeconds wait) { wait_until = EngineHost.time + wait.seconds; }
                return true;
            }
            return false;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
