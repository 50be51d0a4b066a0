// Stands in for MvvmCross 5's MvvmCross.Platform.Platform: MvxTrace (written to the debug
// output), IMvxJsonConverter, and ToSimplePropertyDictionary, which turns an object's readable
// public properties of simple types (strings, numbers, enums, Guid, dates and their nullables)
// into strings for navigation; a dictionary of strings is passed on as it is, null gives an empty
// one. MvxSimpleValue.ConvertTo turns such strings back into typed values.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MvvmCross.Platform.Platform
{
    public enum MvxTraceLevel
    {
        Diagnostic,
        Error
    }

    public static class MvxTrace
    {
        public static void Trace(string message, params object[] args) => Trace(MvxTraceLevel.Diagnostic, message, args);

        public static void Trace(MvxTraceLevel level, string message, params object[] args)
        {
            Debug.WriteLine(level + ": " + (args == null || args.Length == 0 ? message : string.Format(message, args)));
        }
    }

    public interface IMvxJsonConverter
    {
        T DeserializeObject<T>(string inputText);
        string SerializeObject(object toSerialise);
        object DeserializeObject(Type type, string inputText);
        T DeserializeObject<T>(Stream stream);
    }

    public static class MvxSimplePropertyDictionaryExtensionMethods
    {
        public static IDictionary<string, string> ToSimplePropertyDictionary(this object input)
        {
            if (input == null)
                return new Dictionary<string, string>();
            if (input is IDictionary<string, string> dictionary)
                return dictionary;
            var result = new Dictionary<string, string>();
            foreach (var property in input.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || !MvxSimpleValue.IsSimple(property.PropertyType))
                    continue;
                var value = property.GetValue(input);
                result[property.Name] = value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
            }
            return result;
        }
    }

    public static class MvxSimpleValue
    {
        public static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        /// <summary>Turns a value (usually a navigation string) into the given type; null gives the type's default.</summary>
        public static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            var text = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target.IsEnum)
                return Enum.Parse(target, text, true);
            if (target == typeof(Guid))
                return Guid.Parse(text);
            if (target == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            if (target == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
    }
}
