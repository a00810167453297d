using System;
using System.Reflection;

namespace MCSharp
{
    /// <summary>
    /// A synchronous handler of an object: a call blocks in the owner's generated method until its
    /// chord of channels holds messages, and returns what that method returns.
    /// </summary>
    [Serializable]
    public class handler
    {
        private object owner;
        private int id;
        private string method;

        public handler(object owner, int id, string method)
        {
            this.owner = owner;
            this.id = id;
            this.method = method;
        }

        /// <summary>
        /// Calls the owner's method that serves this handler with the arguments as given (arrays
        /// are passed by reference, so the method may fill them); null for a void method.
        /// </summary>
        public object Get(params object[] args)
        {
            return Call(owner, method, args);
        }

        internal static object Call(object owner, string method, object[] args)
        {
            MethodInfo m = owner.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m.Invoke(owner, args);
        }
    }
}
