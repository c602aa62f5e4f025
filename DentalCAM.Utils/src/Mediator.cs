/*
 * Keeps a process-wide registry of callbacks keyed by a message string and dispatches a message
 * either synchronously through Send or awaited through SendTask. Registration appends to a
 * per-message list under a lock on the dictionary. Both send methods copy that list under the same
 * lock and invoke the copy outside it, so handlers may register or unregister during a dispatch.
 * Which handler runs depends on its runtime delegate type and its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DentalCAM.Utils
{
    public class Mediator
    {
        /// <summary>
        /// Holds callbacks of mixed delegate types, which the send methods tell apart by runtime
        /// type checks.
        /// </summary>
        public readonly Dictionary<string, List<dynamic>> _messageHandlers = new Dictionary<string, List<dynamic>>();

        static Mediator _instance;

        public static Mediator Instance
        {
            get
            {
                // Created on first access.
                return _instance ?? (_instance = new Mediator());
            }
        }
        // for actions
        public void Register(string message, Action<dynamic> callback)
        {
            lock (_messageHandlers)
            {
                if (!_messageHandlers.ContainsKey(message))
                {
                    _messageHandlers.Add(message, new List<dynamic>());
                }

                _messageHandlers[message].Add(callback);
            }
        }
        // for async functions
        public void Register(string message, Func<dynamic, Task> callback)
        {
            lock (_messageHandlers)
            {
                if (!_messageHandlers.ContainsKey(message))
                {
                    _messageHandlers.Add(message, new List<dynamic>());
                }

                _messageHandlers[message].Add(callback);
            }
        }
        // for non-async functions
        public void Register(string message, Func<dynamic, dynamic> callback)
        {
            lock (_messageHandlers)
            {
                if (!_messageHandlers.ContainsKey(message))
                {
                    _messageHandlers.Add(message, new List<dynamic>());
                }

                _messageHandlers[message].Add(callback);
            }
        }


        public void Unregister(string message)
        {
            lock (_messageHandlers)
            {
                List<dynamic> handlerList = null;                

                if(_messageHandlers.TryGetValue(message, out handlerList))
                {                 
                    if(handlerList.Any())
                    {
                        // Removes only the most recently registered handler for the message,
                        // whatever its delegate type. The key stays in the dictionary even when
                        // its list becomes empty.
                        handlerList.RemoveAt(handlerList.Count-1);
                    }
                }
            }
        }

        public async Task<dynamic> SendTask(string message, dynamic args = null)
        {
            List<dynamic> handlers = null;
         
            lock (_messageHandlers)
            {
                if (_messageHandlers.ContainsKey(message))
                {
                    handlers = new List<dynamic>(_messageHandlers[message]);
                }
            }
            if (handlers != null)
            {
                foreach (var handler in handlers)
                {
                    // Only async handlers are considered here, and the first one in registration
                    // order is awaited and ends the dispatch. A handler registered as Func<object,
                    // Task<object>> passes this first check, since dynamic is object at runtime,
                    // so its result is returned. A plain Func<dynamic, Task> yields null.
                    if (handler is Func<dynamic, Task<dynamic>>)
                         return await handler(args);
                    else if (handler is Func<dynamic, Task>)
                    {
                        await handler(args);
                        return null;
                    }
                }
            }
            return null;          
        }

        // this function can be used to send if you do not want to await for the message to be processed.
        public dynamic Send (string message, dynamic args = null)
        {
            try
            {
                List<dynamic> handlers = null;
                
                lock (_messageHandlers)
                {
                    
                    if (_messageHandlers.ContainsKey(message))
                    {           
                        handlers = new List<dynamic>(_messageHandlers[message]);
                    }                  
                }
                if (handlers != null)
                {
                    foreach (var handler in handlers)
                    {
                        // Each Action runs in order until the first Func<dynamic, dynamic>, whose
                        // result is returned and stops the remaining handlers. Through delegate
                        // covariance, a Func<dynamic, Task> also passes that check, so it is
                        // started and its Task is returned without being awaited.
                        if (handler is Action<dynamic>)
                            handler(args);
                        else if (handler is Func<dynamic, dynamic>)
                            return handler(args);
                    }
                }            
            }
            catch (Exception ex)
            {
                // Any handler exception is traced and swallowed, and the caller gets null.
                ExceptionHandler.TraceException(ex);
            }
            return null;
        }
    }
}
