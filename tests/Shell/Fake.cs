/*
 * Creates an object of interface T through a remoting RealProxy: the constructor copies each
 * public property of the given values object into a name-keyed dictionary, Of returns the
 * transparent proxy cast to T, and Invoke answers every call on that proxy from the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Tests.Shell
{
    /// <summary>An object of interface T whose properties answer the values given by name, and defaults otherwise.</summary>
    internal class Fake<T> : RealProxy
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private Fake(object values) : base(typeof(T))
        {
            foreach (var property in values.GetType().GetProperties())
            {
                this.values[property.Name] = property.GetValue(values);
            }
        }

        public static T Of(object values)
        {
            return (T)new Fake<T>(values).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            // A getter call such as get_Name is looked up under Name; any other method is looked
            // up under its full method name.
            var name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
            var returnType = ((MethodInfo)call.MethodBase).ReturnType;
            object value;
            // A missing name with a value-type result gets that type's default, such as 0 for int
            // or false for bool; reference results and void calls return null.
            if (!values.TryGetValue(name, out value) && returnType.IsValueType && returnType != typeof(void))
            {
                value = Activator.CreateInstance(returnType);
            }
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }
}
