using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TorriFen
{
    // Soft coupling to the game's internals: they shift between game builds, and a missing
    // member must degrade to "unknown" rather than break the whole utility. Reads
    // field-then-property, walks the base-type chain.
    public static class Reflect
    {
        // Member and type lookups are cached per (type, name), including misses.
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private static readonly Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>();
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        private static MemberInfo Member(Type t, string name)
        {
            // Misses are cached as null too, so a name that isn't found is never looked up again.
            string key = t.FullName + "::" + name;
            if (members.TryGetValue(key, out MemberInfo m)) return m;
            // Private members of base classes aren't returned from a derived type, so walk the
            // chain one level at a time.
            for (Type c = t; c != null && m == null; c = c.BaseType)
            {
                // At each level a field takes precedence over a property with the same name.
                m = (MemberInfo)c.GetField(name, All) ?? c.GetProperty(name, All);
            }
            members[key] = m;
            return m;
        }

        private static object Read(MemberInfo m, object target)
        {
            try
            {
                if (m is FieldInfo f) return f.GetValue(target);
                if (m is PropertyInfo p) return p.GetValue(target);
            }
            catch { }
            return null;
        }

        // Nulls, missing names and throwing getters all come back as null / the default
        // instead of tearing down the caller.
        public static object Raw(object o, string name) => o == null ? null : Read(Member(o.GetType(), name), o);

        public static T Get<T>(object o, string name, T def = default)
        {
            object v = Raw(o, name);
            // No conversion is attempted: a boxed int read through Get<float> returns def.
            return v is T t ? t : def;
        }

        public static object Static(Type t, string name) => t == null ? null : Read(Member(t, name), null);

        public static Type Type(string name)
        {
            if (types.TryGetValue(name, out Type t)) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = asm.GetType(name); } catch { }
                if (t != null) break;
            }
            // An unqualified name gets one retry under GorillaNetworking. That name contains a
            // dot, so the retry does not recurse again, and both lookups are cached.
            if (t == null && !name.Contains(".")) t = Type("GorillaNetworking." + name);
            types[name] = t;
            return t;
        }

        // Invoke a method by name - preferring the overload whose parameter count is closest to
        // the args - with defaults, the first enum value, zeros or nulls for anything unspecified.
        public static object Call(object target, Type t, string method, params object[] args)
        {
            t = t ?? target?.GetType();
            if (t == null) return null;
            MethodInfo m = t.GetMethods(All)
                .Where(x => x.Name == method)
                .OrderBy(x => Math.Abs(x.GetParameters().Length - args.Length))
                .FirstOrDefault();
            if (m == null) return null;
            ParameterInfo[] ps = m.GetParameters();
            object[] invokeArgs = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                // A null argument or one of the wrong type is replaced by the default, never
                // converted.
                if (i < args.Length && args[i] != null && pt.IsInstanceOfType(args[i])) invokeArgs[i] = args[i];
                else if (ps[i].HasDefaultValue) invokeArgs[i] = ps[i].DefaultValue;
                else invokeArgs[i] = pt.IsEnum ? Enum.GetValues(pt).GetValue(0)
                    : pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
            // Unlike reads, exceptions thrown by the invoked method reach the caller.
            return m.Invoke(m.IsStatic ? null : target, invokeArgs);
        }
    }
}
