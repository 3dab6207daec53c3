// Stand-in for the Unity engine (not a rebuild): components get Awake when added, and GameHost runs
// frames that call Update and step the coroutines.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object _target) { }
    }

    public class GameObject : Object
    {
        public static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();
        public readonly string name;
        public GameObject(string _name) { name = _name; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var c = new T();
            Components.Add(c);
            c.Call("Awake");
            return c;
        }
    }

    public class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal Coroutine(IEnumerator _routine) { Routine = _routine; }
    }

    public class MonoBehaviour : Object
    {
        private readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>
        /// Only queues the routine, which first runs on the next Frame; Unity runs it at once up to
        /// its first yield.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator _routine)
        {
            var c = new Coroutine(_routine);
            running.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine _routine) => running.Remove(_routine);

        internal void Call(string _method) =>
            GetType().GetMethod(_method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        // One frame: Update, then each coroutine that is not waiting runs to its next yield.
        public void Frame()
        {
            Call("Update");
            foreach (var c in running.ToArray())
            {
                if (c.Routine.Current is WaitForSecondsRealtime w && Time.realtimeSinceStartup < w.Until) continue;
                if (!c.Routine.MoveNext()) running.Remove(c);
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Until;
        public WaitForSecondsRealtime(float _time) { Until = Time.realtimeSinceStartup + _time; }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static bool IsQuitting;
        public static void Quit() => IsQuitting = true;
    }
}
