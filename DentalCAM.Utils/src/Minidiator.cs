/*
 * An object-typed static front for the Mediator singleton. Every call forwards to
 * Mediator.Instance, so handlers registered through either class share one registry.
 */
using System;
using System.Threading.Tasks;

namespace DentalCAM.Utils
{
    public static class Minidiator
    {
        public static void Register(string message, Action<object> callback)
        {
            Mediator.Instance.Register(message, callback);
        }

        public static void Register(string message, Func<object, Task> callback)
        {
            Mediator.Instance.Register(message, callback);
        }

        public static void Register(string message, Func<object, Task<object>> callback)
        {
            // The cast keeps the delegate's runtime type as Func<object, Task<object>>. SendTask
            // recognises that type, so the handler's result is returned instead of null.
            Mediator.Instance.Register(message, (Func<object, Task>)callback);
        }

        public static void Register(string message, Func<object, object> callback)
        {
            Mediator.Instance.Register(message, callback);
        }

        public static void Unregister(string message)
        {
            Mediator.Instance.Unregister(message);
        }

        public static async Task<object> SendTask(string message, object args = null)
        {
            return await Mediator.Instance.SendTask(message, args);
        }

        public static object Send(string message, object args = null)
        {
            return Mediator.Instance.Send(message, args);
        }
    }
}
