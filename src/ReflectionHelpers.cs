using System;
using System.Linq;
using System.Reflection;

namespace ChestAPI
{
    /// <summary>
    /// Reads and calls game members by name, public or not, so that private members can be reached.
    /// </summary>
    internal static class ReflectionHelpers
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static T GetField<T>(object obj, string name) => GetField(obj, name, default(T));

        public static T GetField<T>(object obj, string name, T fallback)
        {
            // A type does not list the private fields of its base types, so each type up the chain is asked.
            for (Type type = obj?.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(obj) is T value ? value : fallback;
            }
            return fallback;
        }

        public static string TryLocalize(string key) => Localization.instance == null ? key : Localization.instance.Localize(key);

        /// <summary>
        /// The value, as a string, of the first field or else property whose name contains one of the
        /// fragments, ignoring case; null when there is none.
        /// </summary>
        public static string FindFirstMemberValueContaining(object obj, params string[] fragments)
        {
            if (obj == null) return null;
            Func<string, bool> named = name => fragments.Any(f => name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);

            FieldInfo field = obj.GetType().GetFields(AnyInstance).FirstOrDefault(f => named(f.Name));
            if (field != null) return field.GetValue(obj)?.ToString();

            PropertyInfo property = obj.GetType().GetProperties(AnyInstance)
                .FirstOrDefault(p => named(p.Name) && p.CanRead && p.GetIndexParameters().Length == 0);
            return property?.GetValue(obj, null)?.ToString();
        }

        public static object CallMethod(object obj, string name, params object[] args)
        {
            MethodInfo method = obj?.GetType().GetMethods(AnyInstance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method?.Invoke(obj, args);
        }
    }
}
