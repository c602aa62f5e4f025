/*
 * Hands out one named, machine-wide Semaphore per GlobalSemaphoreInstance value. Each one is
 * either opened from an existing kernel object of that name or created with one free slot. Each
 * value is wrapped once and cached in a static dictionary, so repeated calls return the same
 * Semaphore object.
 */
using System.Collections.Generic;
using System.Threading;

namespace DentalCAM.Utils
{ 
  public class GlobalSemaphore
  {
    #region Fields

    static Dictionary<GlobalSemaphoreInstance, GlobalSemaphore> instances =
        new Dictionary<GlobalSemaphoreInstance, GlobalSemaphore>();
    
    Semaphore semaphore;

    #endregion

    #region Methods

    #region PUBLIC - Static Methods

    public static Semaphore GetInstance(GlobalSemaphoreInstance instanceType)
    {
        // The first request for a value builds the wrapper; later ones reuse it.
        GlobalSemaphore instance = instances.ContainsKey(instanceType) ? instances[instanceType] : null;

        if (instance == null)
        {
            instance = new GlobalSemaphore(instanceType);
            instances[instanceType] = instance;
        }

        return instance.semaphore;
    }

    #endregion

    #region PRIVATE - Constructors

    /// <summary>
    /// This Constructor ist just for static share
    /// use GetInstance(..) for Getting an Instance      
    /// </summary>
    /// <param name="instanceType"></param>
    private GlobalSemaphore(GlobalSemaphoreInstance instanceType)
    {
        // The Global\ prefix places the name in the global kernel namespace, so it is shared
        // across all sessions on the machine.
        string uniqeName = @"Global\" + instanceType.ToString();

        // Gets the existing Semaphore
        try
        {
            // Opens an existing object first. If none exists, it creates one with count 1 and
            // maximum 1, so there is at most one holder at a time.
            if (!Semaphore.TryOpenExisting(uniqeName, out semaphore))
              semaphore = new Semaphore(1, 1, uniqeName);
        }
        catch (System.Exception)
        {
          // If opening throws, for example for lack of access rights, creation is tried instead.
          semaphore = new Semaphore(1, 1, uniqeName);
        }
    }

    #endregion

    #endregion
  }
}
