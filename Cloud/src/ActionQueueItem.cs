/*
 * Records a method call as the method's ToString signature plus its arguments as a JSON array, so
 * it can be stored and replayed later. RunAsync looks up a method on the owner's runtime type
 * whose signature string matches, converts each stored argument to that method's parameter type,
 * invokes it, and awaits the result if it is a Task.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Cloud
{
    public partial class ActionQueueItem
    {
        /// <summary>
        /// Lets Json.NET create items from stored JSON and fill both properties through their
        /// setters.
        /// </summary>
        [JsonConstructor]
        private ActionQueueItem()
        {
        }

        public ActionQueueItem(Delegate method, object[] parameters) : this(method?.GetMethodInfo(), parameters)
        {
        }

        internal ActionQueueItem(MethodInfo method, object[] parameters)
        {
            if (method == null) throw new ArgumentNullException("method");

            Init(method, parameters);
        }

        private void Init(MethodInfo method, object[] parameters)
        {
            Signature = method.ToString();
            // Null parameters leave SerializedParameters null, and RunAsync then invokes with no
            // arguments.
            if (parameters != null) SerializedParameters = JsonConvert.SerializeObject(parameters);
        }

        private void Init()
        {
        }

        public string SerializedParameters { get; set; }

        public string Signature { get; set; }


        public async Task RunAsync(object owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");

            var parameterValues = string.IsNullOrEmpty(SerializedParameters) ? null : JsonConvert.DeserializeObject<object[]>(SerializedParameters);
            var mi = GetMethodInfo(owner);

            if (mi == null) throw new ArgumentException(string.Format("No method found with the signature \"{0}\"", Signature ?? "<null>"), "owner");

            var convertedValues = ConvertArgumentValuesToCorrectTypes(parameterValues, mi.GetParameters());

            var taskOrResult = mi.Invoke(owner, convertedValues?.ToArray());

            if (taskOrResult is Task task)
                await task;
            else
                await Task.FromResult(taskOrResult);
        }

        private IEnumerable<object> ConvertArgumentValuesToCorrectTypes(object[] parameterValues, ParameterInfo[] parmInfos)
        {
            // Values pair with parameters by index, so there may be no more stored values than
            // parameters; the lazy Select runs during ToArray at the Invoke.
            return parameterValues?.Select((p, i) => ConvertWeaklyTypedValue(p, parmInfos[i].ParameterType));
        }

        private static object ConvertWeaklyTypedValue(object value, Type type)
        {
            // JSON brings an int argument back as a long, for example 5 as 5L; since long isn't
            // assignable to int, it goes through JToken and becomes the int 5 again.
            return value == null || IsInstanceOfType(type, value) ? value : Newtonsoft.Json.Linq.JToken.FromObject(value).ToObject(type);
        }

        private static bool IsInstanceOfType(Type type, object obj)
        {
            return obj != null && type.GetTypeInfo().IsAssignableFrom(obj.GetType().GetTypeInfo());
        }

        private MethodInfo GetMethodInfo(object owner)
        {
            return owner.GetType().GetRuntimeMethods().FirstOrDefault(mi => mi.ToString().Equals(Signature));
        }
    }
}
