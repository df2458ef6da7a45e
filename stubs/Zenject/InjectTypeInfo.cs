// Stand-in for Zenject's reflection cache: the [Inject] members and constructor of one type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenject
{
    internal class InjectTypeInfo
    {
        internal class Member
        {
            public string Kind;
            public string Name;
            public Type MemberType;
            public object Id;
            public bool Optional;
            public Action<object, object> Setter;
        }

        internal class Method
        {
            public MethodInfo Info;
            public ParameterInfo[] Parameters;
        }

        private const BindingFlags DeclaredInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<Type, InjectTypeInfo> Cache = new Dictionary<Type, InjectTypeInfo>();

        public readonly List<Member> Members = new List<Member>();
        public readonly List<Method> Methods = new List<Method>();
        public ConstructorInfo Constructor;

        public static InjectTypeInfo Get(Type type)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out InjectTypeInfo info))
                {
                    info = new InjectTypeInfo(type);
                    Cache[type] = info;
                }

                return info;
            }
        }

        /// <summary>
        /// Walks from the root base class down, so base members (private ones too) come first.
        /// </summary>
        private InjectTypeInfo(Type type)
        {
            List<Type> hierarchy = new List<Type>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                hierarchy.Insert(0, current);
            }

            foreach (Type level in hierarchy)
            {
                foreach (FieldInfo field in level.GetFields(DeclaredInstance))
                {
                    InjectAttribute attribute = field.GetCustomAttribute<InjectAttribute>();
                    if (attribute != null)
                    {
                        Members.Add(new Member
                        {
                            Kind = "field",
                            Name = field.Name,
                            MemberType = field.FieldType,
                            Id = attribute.Id,
                            Optional = attribute.Optional,
                            Setter = field.SetValue
                        });
                    }
                }

                foreach (PropertyInfo property in level.GetProperties(DeclaredInstance))
                {
                    InjectAttribute attribute = property.GetCustomAttribute<InjectAttribute>();
                    if (attribute != null)
                    {
                        Members.Add(new Member
                        {
                            Kind = "property",
                            Name = property.Name,
                            MemberType = property.PropertyType,
                            Id = attribute.Id,
                            Optional = attribute.Optional,
                            Setter = PropertySetter(level, property)
                        });
                    }
                }

                foreach (MethodInfo method in level.GetMethods(DeclaredInstance))
                {
                    if (method.GetCustomAttribute<InjectAttribute>() != null)
                    {
                        Methods.Add(new Method { Info = method, Parameters = method.GetParameters() });
                    }
                }
            }

            Constructor = ChooseConstructor(type);
        }

        /// <summary>
        /// A get-only auto property is filled through its compiler-made backing field.
        /// </summary>
        private static Action<object, object> PropertySetter(Type level, PropertyInfo property)
        {
            if (property.GetSetMethod(true) != null)
            {
                return property.SetValue;
            }

            FieldInfo backingField = level.GetField("<" + property.Name + ">k__BackingField", DeclaredInstance);
            if (backingField == null)
            {
                throw new ZenjectException("[Inject] property '" + property.Name + "' of '"
                    + DiContainer.PrettyName(level) + "' has no setter.");
            }

            return backingField.SetValue;
        }

        /// <summary>
        /// The [Inject] constructor if there is one, else the public (or, lacking those, any)
        /// constructor with the most parameters.
        /// </summary>
        private static ConstructorInfo ChooseConstructor(Type type)
        {
            if (type.IsAbstract || type.IsInterface)
            {
                return null;
            }

            ConstructorInfo[] all = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ConstructorInfo marked = all.FirstOrDefault(c => c.GetCustomAttribute<InjectAttribute>() != null);
            if (marked != null)
            {
                return marked;
            }

            ConstructorInfo[] candidates = all.Where(c => c.IsPublic).ToArray();
            if (candidates.Length == 0)
            {
                candidates = all;
            }

            return candidates.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
        }
    }
}
