// Stand-in for the engine's player loop and clock (UnityEngine.Time): the host calls RunFrame once a
// frame. It advances the clock, calls Update on every enabled behaviour of an active object (found by
// reflection, private or public, as the engine does), resumes coroutines, draws OnGUI, removes
// destroyed objects and ends one-frame key presses. Quit calls OnApplicationQuit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class EngineLoop
    {
        private static readonly List<(Object Target, float At)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;

            foreach (MonoBehaviour behaviour in LiveBehaviours())
                if (behaviour.enabled && !behaviour.destroyed) Call(behaviour, "Update");
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                foreach (Coroutine routine in behaviour.Routines.ToArray())
                    if (!behaviour.destroyed) routine.Step();
                behaviour.Routines.RemoveAll(routine => routine.Done);
            }
            GUI.BeginFrame();
            foreach (MonoBehaviour behaviour in LiveBehaviours())
                if (behaviour.enabled && !behaviour.destroyed) Call(behaviour, "OnGUI");
            GUI.EndFrame();

            foreach (var doomed in Doomed.Where(d => d.At <= Time.time).ToList())
            {
                Doomed.Remove(doomed);
                doomed.Target.DestroyNow();
            }
        }

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in LiveBehaviours()) Call(behaviour, "OnApplicationQuit");
        }

        internal static void ScheduleDestroy(Object target, float at) => Doomed.Add((target, at));

        private static List<MonoBehaviour> LiveBehaviours() =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<MonoBehaviour>().ToList();

        // Calls a message method the type declares anywhere up its chain; an exception is reported and
        // the frame goes on.
        internal static void Call(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        internal static void Report(Exception e) => Console.WriteLine("[Error  : Unity] " + e);
    }
}
