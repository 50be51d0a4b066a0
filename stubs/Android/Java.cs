// Stands in for the Java bindings of Xamarin.Android (Java.Lang, Java.Lang.Reflect, Java.Util, Java.IO):
// the base object, boxed primitives, reflection over the stand-in's own .NET members, and a file's path.
using System;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Class Class => Class.FromType(GetType());

        /// <summary>
        /// Does nothing in this stub, unlike Xamarin.Android, where Dispose releases the handle to
        /// the Java peer.
        /// </summary>
        public virtual void Dispose() { }

        public static implicit operator Object(bool value) => new Boolean(value);
        public static implicit operator Object(int value) => new Integer(value);
    }

    public sealed class Boolean : Object
    {
        public static readonly Class Type = Class.FromType(typeof(bool));
        internal readonly bool Value;
        internal Boolean(bool value) { Value = value; }
    }

    public sealed class Integer : Object
    {
        public static readonly Class Type = Class.FromType(typeof(int));
        internal readonly int Value;
        internal Integer(int value) { Value = value; }
    }

    /// <summary>
    /// A Java name is matched to a .NET member ignoring case and underscores
    /// (refresh → Refresh, TRANSPORT_LE → TransportLe); a missing one throws as Java does.
    /// </summary>
    public sealed class Class : Object
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly System.Type type;

        Class(System.Type type) { this.type = type; }

        public static Class FromType(System.Type type) => new Class(type);

        /// <summary>
        /// This stub uses the same lookup as GetDeclaredMethod, unlike Java, where getMethod finds
        /// only public methods, inherited ones included.
        /// </summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes) => GetDeclaredMethod(name, parameterTypes);

        public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes)
        {
            // Unlike Java, overloads are told apart only by parameter count, not by parameter
            // types, and the first method matching name and count wins.
            var method = type.GetMethods(All).FirstOrDefault(m => Same(m.Name, name) && m.GetParameters().Length == parameterTypes.Length);
            return method != null ? new Reflect.Method(method) : throw new MissingMethodException(type.Name, name);
        }

        public Reflect.Field GetDeclaredField(string name)
        {
            var field = type.GetFields(All).FirstOrDefault(f => Same(f.Name, name));
            return field != null ? new Reflect.Field(field) : throw new MissingFieldException(type.Name, name);
        }

        static bool Same(string a, string b) => string.Equals(a.Replace("_", ""), b.Replace("_", ""), StringComparison.OrdinalIgnoreCase);
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        readonly MethodInfo method;

        internal Method(MethodInfo method) { this.method = method; }

        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args)
        {
            var parameters = method.GetParameters();
            var values = args.Select((a, i) =>
            {
                object v = a is Java.Lang.Boolean b ? b.Value : a is Java.Lang.Integer n ? n.Value : (object)a;
                return parameters[i].ParameterType.IsEnum ? Enum.ToObject(parameters[i].ParameterType, v) : v;
            }).ToArray();
            var result = method.Invoke(obj, values);
            return result is bool x ? x : result is int y ? y : (Java.Lang.Object)result;
        }
    }

    public sealed class Field : Java.Lang.Object
    {
        readonly FieldInfo field;

        internal Field(FieldInfo field) { this.field = field; }

        public int GetInt(Java.Lang.Object obj) => Convert.ToInt32(field.GetValue(obj));
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
    }
}

namespace Java.IO
{
    public sealed class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

        public string AbsolutePath { get; }
    }
}
