// Stand-in for the Unity engine: the player. Boots the app, runs frames (Start, Update, coroutines, LateUpdate,
// UI scheduler, destroys, clock) until Application.Quit, and can be driven frame by frame from tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        public static bool HasQuit { get; private set; }
        public static int ExitCode { get; private set; }

        /// <summary>Boots, then runs frames paced to real time until Application.Quit; returns the exit code.</summary>
        public static int Run(Action loadScene)
        {
            // Ctrl+C closes the player as closing its window would: the frame ends and OnApplicationQuit runs.
            ConsoleCancelEventHandler close = (sender, e) => { e.Cancel = true; Application.Quit(0); };
            Console.CancelKeyPress += close;
            var clock = Stopwatch.StartNew();
            Boot(loadScene);
            double frameStart = clock.Elapsed.TotalSeconds;
            double delta = 1.0 / 60.0;
            while (!HasQuit)
            {
                // The frame sees the length of the previous frame as its deltaTime, as in the engine.
                double interval = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                RunFrame((float)delta);
                double now = clock.Elapsed.TotalSeconds;
                if (frameStart + interval > now) Thread.Sleep(TimeSpan.FromSeconds(frameStart + interval - now));
                now = clock.Elapsed.TotalSeconds;
                // Unlike Unity, deltaTime is not capped here. Unity limits it to
                // Time.maximumDeltaTime, a third of a second by default. A one-second stall
                // therefore gives the next frame a deltaTime of about 1.0 here, where Unity would
                // give about 0.333.
                delta = now - frameStart;
                Time.Advance(delta);
                frameStart = now;
            }
            Console.CancelKeyPress -= close;
            int code = ExitCode;
            foreach (var mb in World.Behaviours.ToArray())
                if (!mb._destroyed && mb._gameObject.activeInHierarchy) World.Send(mb, "OnApplicationQuit");
            Shutdown();
            return code;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods around loadScene: BeforeSceneLoad ones, the scene,
        /// then AfterSceneLoad (and parameterless-attribute) ones.</summary>
        public static void Boot(Action loadScene)
        {
            // The app's assembly is loaded through the entry assembly (the player) or through an assembly that uses the
            // engine (a test), so its initializers are found.
            string engine = typeof(Object).Assembly.GetName().Name;
            var loaders = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == engine)).ToList();
            if (Assembly.GetEntryAssembly() is Assembly entry) loaders.Add(entry);
            foreach (var reference in loaders.SelectMany(a => a.GetReferencedAssemblies()).ToArray())
            {
                try { Assembly.Load(reference); }
                catch (Exception e) when (e is System.IO.IOException || e is BadImageFormatException) { }
            }
            // Only the BeforeSceneLoad and AfterSceneLoad passes run here, so a method whose
            // attribute names any other load type is never invoked. Unity also runs
            // SubsystemRegistration, AfterAssembliesLoaded and BeforeSplashScreen methods before
            // BeforeSceneLoad.
            RunInitializers(InitializeMethods(), RuntimeInitializeLoadType.BeforeSceneLoad);
            try { loadScene?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            RunInitializers(InitializeMethods(), RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame on the player clock, without sleeping; the clock then advances by deltaSeconds.</summary>
        public static void Frame(float deltaSeconds = 1f / 60f)
        {
            RunFrame(deltaSeconds);
            Time.Advance(deltaSeconds);
        }

        /// <summary>Destroys every live object and resets the player, so Boot can run again in this process.</summary>
        public static void Shutdown()
        {
            World.Clear();
            Coroutines.Clear();
            PlayerPrefs.SaveIfChanged();
            PlayerPrefs.Reset();
            Resources.Reset();
            Application.Reset();
            Screen.Reset();
            QualitySettings.Reset();
            Time.Reset();
            FrameTimingManager.Reset();
            UnityEngine.UIElements.UIScheduler.Items.Clear();
            UnityEngine.UIElements.UIScheduler.Panels.Clear();
            HasQuit = false;
            ExitCode = 0;
        }

        /// <summary>Application.Quit: the first call sets the exit code; the player stops after the current frame.</summary>
        internal static void RequestQuit(int exitCode)
        {
            if (HasQuit) return;
            HasQuit = true;
            ExitCode = exitCode;
        }

        private static void RunFrame(float deltaSeconds)
        {
            var watch = Stopwatch.StartNew();
            Time.BeginFrame(deltaSeconds);
            foreach (var mb in World.PendingStart.ToArray())
            {
                if (mb._destroyed || mb._started || !mb.enabled || !mb._gameObject.activeInHierarchy) continue;
                mb._started = true;
                World.PendingStart.Remove(mb);
                if (World.Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            World.PendingStart.RemoveAll(mb => mb._destroyed || mb._started);
            // RunFrame never calls FixedUpdate, unlike Unity, which calls it on its fixed timestep
            // before Update. Behaviours here get only Start, Update, coroutine steps and
            // LateUpdate each frame.
            SendToRunning("Update");
            Coroutines.Tick();
            SendToRunning("LateUpdate");
            try { UnityEngine.UIElements.UIScheduler.Tick(); }
            catch (Exception e) { Debug.LogException(e); }
            World.FlushDestroyQueue();
            FrameTimingManager.Record(watch.Elapsed.TotalMilliseconds);
        }

        private static void SendToRunning(string message)
        {
            foreach (var mb in World.Behaviours.ToArray())
                if (!mb._destroyed && mb._started && mb.enabled && mb._gameObject.activeInHierarchy) World.Send(mb, message);
        }

        private static List<(MethodInfo method, RuntimeInitializeLoadType when)> InitializeMethods()
        {
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            string engine = typeof(Object).Assembly.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !assembly.GetReferencedAssemblies().Any(r => r.Name == engine)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                            found.Add((method, attribute.loadType));
                    }
            }
            return found;
        }

        private static void RunInitializers(List<(MethodInfo method, RuntimeInitializeLoadType when)> methods, RuntimeInitializeLoadType when)
        {
            foreach (var (method, loadType) in methods)
            {
                if (loadType != when) continue;
                try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>Every running coroutine, stepped once a frame after Update.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Running)
                if (c._owner == owner) c._done = true;
            Running.RemoveAll(c => c._done);
        }

        internal static void Clear() => Running.Clear();

        internal static void Tick()
        {
            foreach (var c in Running.ToArray())
            {
                if (c._done || c._lastStepFrame == Time.frameCount) continue;
                if (c._owner._destroyed || !c._owner._gameObject.activeInHierarchy) { c._done = true; continue; }
                if (Ready(c)) Step(c);
            }
            Running.RemoveAll(c => c._done);
        }

        private static bool Ready(Coroutine c)
        {
            switch (c._wait)
            {
                case WaitForSeconds _: return Time.time >= c._waitUntil;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartupAsDouble >= c._waitUntil;
                case Coroutine other: return other._done;
                case AsyncOperation operation: return operation.isDone;
                default: return true;
            }
        }

        /// <summary>Runs the coroutine up to its next wait; a nested IEnumerator runs first and to its end.</summary>
        private static void Step(Coroutine c)
        {
            c._lastStepFrame = Time.frameCount;
            c._wait = null;
            while (!c._done)
            {
                var top = c._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c._done = true;
                    return;
                }
                if (c._done) return;
                if (!more)
                {
                    c._stack.Pop();
                    if (c._stack.Count == 0) c._done = true;
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case IEnumerator nested:
                        c._stack.Push(nested);
                        continue;
                    case WaitForSeconds seconds:
                        c._waitUntil = Time.time + seconds._seconds;
                        break;
                    case WaitForSecondsRealtime realtime:
                        c._waitUntil = Time.realtimeSinceStartupAsDouble + realtime.waitTime;
                        break;
                }
                c._wait = current;
                return;
            }
        }
    }
}
