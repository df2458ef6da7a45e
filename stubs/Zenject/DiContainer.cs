// Stand-in for Zenject's DiContainer: holds the bindings, resolves them and injects [Inject] members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    public class DiContainer
    {
        private readonly Dictionary<Type, List<BindingInfo>> Bindings = new Dictionary<Type, List<BindingInfo>>();
        private readonly List<object> InjectQueue = new List<object>();
        private readonly HashSet<object> PendingInjection = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public DiContainer()
        {
            BindingInfo self = AddBinding(new[] { typeof(DiContainer) });
            self.HasInstance = true;
            self.Instance = this;
        }

        #region Binding

        public ConcreteIdBinder Bind<TContract>()
        {
            return Bind(typeof(TContract));
        }

        public ConcreteIdBinder Bind(params Type[] contractTypes)
        {
            return new ConcreteIdBinder(this, AddBinding(contractTypes));
        }

        /// <summary>
        /// Binds the factory once; its Create builds TValue through this container.
        /// </summary>
        public ConcreteIdBinder BindFactory<TValue, TFactory>()
            where TFactory : PlaceholderFactory<TValue>
        {
            // Zenject's BindFactory returns a binder for choosing how TValue is made, but this
            // stub only binds TFactory as a single instance, so its products are always built as
            // TValue itself.
            return Bind<TFactory>().AsSingle();
        }

        private BindingInfo AddBinding(Type[] contractTypes)
        {
            if (contractTypes.Length == 0)
            {
                throw new ZenjectException("Bind was called without contract types.");
            }

            BindingInfo binding = new BindingInfo();
            binding.ContractTypes.AddRange(contractTypes);
            foreach (Type contractType in contractTypes)
            {
                if (!Bindings.TryGetValue(contractType, out List<BindingInfo> list))
                {
                    list = new List<BindingInfo>();
                    Bindings[contractType] = list;
                }

                list.Add(binding);
            }

            return binding;
        }

        /// <summary>
        /// Marks an object to be injected before its first use or at ResolveRoots, whichever comes first.
        /// </summary>
        public void QueueForInject(object instance)
        {
            if (PendingInjection.Add(instance))
            {
                InjectQueue.Add(instance);
            }
        }

        /// <summary>
        /// Injects every queued instance (bound instances).
        /// </summary>
        public void ResolveRoots()
        {
            // Only queued instances are injected here, whereas Zenject's ResolveRoots also creates
            // the bindings marked NonLazy.
            for (int i = 0; i < InjectQueue.Count; i++)
            {
                EnsureInjected(InjectQueue[i]);
            }

            InjectQueue.Clear();
        }

        #endregion

        #region Resolving

        public TContract Resolve<TContract>()
        {
            return (TContract)Resolve(typeof(TContract), null, false);
        }

        public TContract ResolveId<TContract>(object id)
        {
            return (TContract)Resolve(typeof(TContract), id, false);
        }

        /// <summary>
        /// The one binding of contractType under id (null = the binding made without an id).
        /// A missing binding returns null when optional and throws naming the type otherwise.
        /// </summary>
        internal object Resolve(Type contractType, object id, bool optional)
        {
            List<BindingInfo> matches = Bindings.TryGetValue(contractType, out List<BindingInfo> list)
                ? list.Where(b => Equals(b.Id, id)).ToList()
                : new List<BindingInfo>();

            if (matches.Count == 0)
            {
                if (contractType.IsGenericType && contractType.GetGenericTypeDefinition() == typeof(LazyInject<>))
                {
                    return Activator.CreateInstance(contractType, BindingFlags.Instance | BindingFlags.NonPublic, null,
                        new object[] { this, id, optional }, null);
                }

                if (optional)
                {
                    return null;
                }

                throw new ZenjectException("Unable to resolve '" + PrettyName(contractType) + "'"
                    + (id != null ? " with ID '" + id + "'" : string.Empty) + ": no binding for it.");
            }

            if (matches.Count > 1)
            {
                throw new ZenjectException("Found " + matches.Count + " bindings for '" + PrettyName(contractType) + "'"
                    + (id != null ? " with ID '" + id + "'" : string.Empty) + " where one was expected.");
            }

            return GetInstance(matches[0], contractType);
        }

        private object GetInstance(BindingInfo binding, Type requestedType)
        {
            if (binding.HasInstance)
            {
                EnsureInjected(binding.Instance);
                return binding.Instance;
            }

            if (binding.Getter != null)
            {
                return binding.Getter(this);
            }

            if (binding.IsCached && binding.HasCachedValue)
            {
                return binding.CachedValue;
            }

            Type concreteType = binding.ConcreteType ?? requestedType;
            if (binding.IsBuilding)
            {
                throw new ZenjectException("Circular dependency while building '" + PrettyName(concreteType) + "'.");
            }

            binding.IsBuilding = true;
            try
            {
                object result = InstantiateExplicit(concreteType, new List<TypeValuePair>());
                if (binding.IsCached)
                {
                    binding.CachedValue = result;
                    binding.HasCachedValue = true;
                }

                return result;
            }
            finally
            {
                binding.IsBuilding = false;
            }
        }

        private void EnsureInjected(object instance)
        {
            if (PendingInjection.Remove(instance))
            {
                InjectMembers(instance, new List<TypeValuePair>());
            }
        }

        /// <summary>
        /// An extra argument of a fitting type wins over the container and is used up.
        /// </summary>
        private object ResolveMember(Type memberType, object id, bool optional, List<TypeValuePair> extraArgs,
            string kind, string name, Type owner)
        {
            if (id == null)
            {
                TypeValuePair arg = extraArgs.FirstOrDefault(a => memberType.IsAssignableFrom(a.Type));
                if (arg != null)
                {
                    extraArgs.Remove(arg);
                    return arg.Value;
                }
            }

            try
            {
                return Resolve(memberType, id, optional);
            }
            catch (ZenjectException exception)
            {
                throw new ZenjectException("While injecting " + kind + " '" + name + "' of '" + PrettyName(owner)
                    + "': " + exception.Message, exception);
            }
        }

        #endregion

        #region Building and injecting

        public T Instantiate<T>()
        {
            return (T)InstantiateExplicit(typeof(T), new List<TypeValuePair>());
        }

        /// <summary>
        /// Builds concreteType (a ScriptableObject through ScriptableObject.CreateInstance, a plain
        /// class through its constructor) and injects it.
        /// </summary>
        public object InstantiateExplicit(Type concreteType, List<TypeValuePair> extraArgs)
        {
            List<TypeValuePair> args = new List<TypeValuePair>(extraArgs ?? new List<TypeValuePair>());
            if (concreteType.IsAbstract || concreteType.IsInterface)
            {
                throw new ZenjectException("Cannot instantiate '" + PrettyName(concreteType)
                    + "': it is abstract; bind it To a concrete type.");
            }

            if (typeof(Component).IsAssignableFrom(concreteType))
            {
                throw new ZenjectException("Cannot instantiate component '" + PrettyName(concreteType)
                    + "' without a GameObject.");
            }

            object instance;
            if (typeof(ScriptableObject).IsAssignableFrom(concreteType))
            {
                instance = ScriptableObject.CreateInstance(concreteType);
            }
            else
            {
                InjectTypeInfo info = InjectTypeInfo.Get(concreteType);
                if (info.Constructor == null)
                {
                    instance = Activator.CreateInstance(concreteType);
                }
                else
                {
                    object[] values = ResolveParameters(info.Constructor.GetParameters(), args, concreteType, "constructor");
                    instance = info.Constructor.Invoke(values);
                }
            }

            // Extra arguments that no constructor parameter or member used up are dropped here
            // without notice, unlike Zenject, which throws for unused extra arguments.
            InjectMembers(instance, args);
            return instance;
        }

        public void Inject(object injectable)
        {
            Inject(injectable, Enumerable.Empty<object>());
        }

        public void Inject(object injectable, IEnumerable<object> extraArgs)
        {
            PendingInjection.Remove(injectable);
            InjectMembers(injectable, ToTypeValuePairs(extraArgs));
        }

        /// <summary>
        /// Fills [Inject] fields and properties of every level of the type, then calls [Inject]
        /// methods from the base class down.
        /// </summary>
        private void InjectMembers(object injectable, List<TypeValuePair> extraArgs)
        {
            Type type = injectable.GetType();
            InjectTypeInfo info = InjectTypeInfo.Get(type);
            foreach (InjectTypeInfo.Member member in info.Members)
            {
                object value = ResolveMember(member.MemberType, member.Id, member.Optional, extraArgs,
                    member.Kind, member.Name, type);
                if (value != null || !member.Optional)
                {
                    member.Setter(injectable, value);
                }
            }

            foreach (InjectTypeInfo.Method method in info.Methods)
            {
                object[] values = ResolveParameters(method.Parameters, extraArgs, type, "method " + method.Info.Name);
                try
                {
                    method.Info.Invoke(injectable, values);
                }
                catch (TargetInvocationException exception)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
        }

        private object[] ResolveParameters(ParameterInfo[] parameters, List<TypeValuePair> extraArgs, Type owner, string where)
        {
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                InjectAttribute attribute = parameter.GetCustomAttribute<InjectAttribute>();
                bool optional = (attribute != null && attribute.Optional) || parameter.HasDefaultValue;
                object value = ResolveMember(parameter.ParameterType, attribute?.Id, optional, extraArgs,
                    "parameter", parameter.Name + "' of " + where + " '" + PrettyName(owner), owner);
                values[i] = value ?? (parameter.HasDefaultValue ? parameter.DefaultValue : null);
            }

            return values;
        }

        private static List<TypeValuePair> ToTypeValuePairs(IEnumerable<object> extraArgs)
        {
            List<TypeValuePair> pairs = new List<TypeValuePair>();
            foreach (object arg in extraArgs ?? Enumerable.Empty<object>())
            {
                if (arg == null)
                {
                    throw new ZenjectException("Extra arguments must not be null; pass a TypeValuePair list instead.");
                }

                pairs.Add(new TypeValuePair(arg.GetType(), arg));
            }

            return pairs;
        }

        #endregion

        #region Unity objects

        /// <summary>
        /// Clones the prefab (a GameObject or a component on one) under parent and injects every
        /// MonoBehaviour in the clone.
        /// </summary>
        public GameObject InstantiatePrefab(UnityEngine.Object prefab, Transform parent)
        {
            GameObject source = prefab as GameObject ?? (prefab as Component)?.gameObject;
            if (source == null)
            {
                throw new ZenjectException("InstantiatePrefab needs a GameObject or Component prefab.");
            }

            // In this stub, Awake and OnEnable on an active prefab's clone run inside
            // Object.Instantiate, before any injection. Zenject instead deactivates the prefab
            // while cloning and activates the clone only after injecting it, so its scripts
            // already see their [Inject] members set.
            GameObject clone = UnityEngine.Object.Instantiate(source, parent);
            InjectGameObject(clone);
            return clone;
        }

        public void InjectGameObject(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Inject(behaviour);
            }
        }

        #endregion

        /// <summary>
        /// A type's C#-like name for messages: Outer.Inner, List&lt;int&gt;.
        /// </summary>
        internal static string PrettyName(Type type)
        {
            string name = type.Name;
            int tick = name.IndexOf('`');
            if (tick >= 0)
            {
                name = name.Substring(0, tick);
            }

            if (type.IsGenericType && !type.IsNested)
            {
                name += "<" + string.Join(", ", type.GetGenericArguments().Select(PrettyName)) + ">";
            }

            if (type.IsNested && !type.IsGenericParameter)
            {
                name = PrettyName(type.DeclaringType) + "." + name;
            }

            return name;
        }
    }
}
