/*
 * Returns one named, machine-wide auto-reset event per GlobalSignalInstance value, cached after
 * first creation.
 */
using System.Collections.Generic;
using System.Threading;

namespace DentalCAM.Utils
{ 
  public class GlobalSignal
  {
    private static readonly Dictionary<GlobalSignalInstance, EventWaitHandle> instances = new Dictionary<GlobalSignalInstance, EventWaitHandle>();

    public static EventWaitHandle GetInstance( GlobalSignalInstance instanceType )
    {
      EventWaitHandle instance = null;
      if ( !instances.TryGetValue(instanceType, out instance))
      { 
        string name = @"Global\" + instanceType.ToString();
        // Starts unsignaled; if an event with this name already exists, it is opened instead. Each
        // Set releases one waiter, and the event then resets itself.
        instance = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        instances[instanceType] = instance; 
      }

      return instance;
    }
  }
}
