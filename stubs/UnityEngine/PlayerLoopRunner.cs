// The Unity engine stand-in's own player loop (UnityEngine), not a Unity type: the host calls RunFrame(deltaTime) once a frame to advance Time and run Start, Update, coroutines, LateUpdate and delayed destruction; Quit() sends OnApplicationQuit; RunInitializers() calls [RuntimeInitializeOnLoadMethod] methods once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoopRunner
    {
        private sealed class PendingDestroy
        {
            public Object Target;
            public float Time;
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public string MethodName;
            public float Time;
        }

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<PendingDestroy> Destroys = new List<PendingDestroy>();
        private static readonly List<PendingInvoke> Invokes = new List<PendingInvoke>();
        private static bool InitializersRun;
        private static bool QuitSent;

        public static void RunInitializers()
        {
            if (InitializersRun)
            {
                return;
            }
            InitializersRun = true;
            Assembly engineAssembly = typeof(Object).Assembly;
            List<(MethodInfo Method, RuntimeInitializeLoadType LoadType)> methods = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != engineAssembly && !assembly.GetReferencedAssemblies().Any(a => a.Name == engineAssembly.GetName().Name))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                        {
                            methods.Add((method, attribute.loadType));
                        }
                    }
                }
            }
            RuntimeInitializeLoadType[] order =
            {
                RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen,
                RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad
            };
            // Every load type runs back to back in one pass, ordered by this array, and methods
            // that share a load type keep the order they were found in. Unity instead calls each
            // group at its own point of startup, such as before and after the first scene loads.
            foreach ((MethodInfo method, RuntimeInitializeLoadType _) in methods.OrderBy(m => Array.IndexOf(order, m.LoadType)))
            {
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException exception)
                {
                    Debug.LogException(exception.InnerException ?? exception);
                }
            }
        }

        public static void RunFrame(float deltaTime)
        {
            RunInitializers();
            Time.AdvanceFrame(deltaTime);

            List<MonoBehaviour> behaviours = Behaviours.Where(b => Object.IsAlive(b)).ToList();
            Behaviours.RemoveAll(b => !Object.IsAlive(b));
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.HasStarted && behaviour.isActiveAndEnabled)
                {
                    behaviour.HasStarted = true;
                    object result = Lifecycle.Send(behaviour, "Start");
                    if (result is System.Collections.IEnumerator routine && behaviour.isActiveAndEnabled)
                    {
                        behaviour.StartCoroutine(routine);
                    }
                }
            }
            while (Time.StepFixedTime())
            {
                SendToActive(behaviours, "FixedUpdate");
            }
            SendToActive(behaviours, "Update");
            RunInvokes();
            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                if (coroutine.CanResume() && Object.IsAlive(coroutine.Owner))
                {
                    coroutine.Step();
                }
            }
            Coroutines.RemoveAll(c => c.IsDone);
            SendToActive(behaviours, "LateUpdate");
            RunDestroys();
        }

        public static void Quit()
        {
            if (QuitSent)
            {
                return;
            }
            QuitSent = true;
            foreach (MonoBehaviour behaviour in Object.FindAll(typeof(MonoBehaviour), false).Cast<MonoBehaviour>())
            {
                Lifecycle.Send(behaviour, "OnApplicationQuit");
            }
        }

        private static void SendToActive(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.HasStarted && behaviour.isActiveAndEnabled && Lifecycle.HasMessage(behaviour, message))
                {
                    Lifecycle.Send(behaviour, message);
                }
            }
        }

        internal static void RegisterBehaviour(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            Coroutines.Add(coroutine);
        }

        internal static void ScheduleDestroy(Object target, float time)
        {
            Destroys.Add(new PendingDestroy { Target = target, Time = time });
        }

        private static void RunDestroys()
        {
            foreach (PendingDestroy pending in Destroys.Where(d => d.Time <= Time.time).ToList())
            {
                Destroys.Remove(pending);
                if (Object.IsAlive(pending.Target))
                {
                    pending.Target.DestroyNow();
                }
            }
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string methodName, float time)
        {
            Invokes.Add(new PendingInvoke { Target = target, MethodName = methodName, Time = time });
        }

        internal static void CancelInvokes(MonoBehaviour target)
        {
            Invokes.RemoveAll(i => ReferenceEquals(i.Target, target));
        }

        private static void RunInvokes()
        {
            foreach (PendingInvoke pending in Invokes.Where(i => i.Time <= Time.time).ToList())
            {
                Invokes.Remove(pending);
                if (Object.IsAlive(pending.Target))
                {
                    Lifecycle.Send(pending.Target, pending.MethodName);
                }
            }
        }
    }
}
