// Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp): console, environment, mutex and
// timer, done with plain .NET so the driver runs off a Crestron controller.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        static readonly object consoleLock = new object();

        public static void PrintLine(string message)
        {
            lock (consoleLock)
            {
                Console.WriteLine(message);
            }
        }
    }

    public static class CrestronEnvironment
    {
        public static void Sleep(int timeInMs)
        {
            Thread.Sleep(timeInMs);
        }
    }

    /// <summary>
    /// Not tied to a thread: any thread may release what another took.
    /// </summary>
    public class CMutex
    {
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public bool WaitForMutex()
        {
            semaphore.Wait();
            return true;
        }

        public void ReleaseMutex()
        {
            semaphore.Release();
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// One-shot timer; it keeps itself referenced until it has fired, so a caller may drop it.
    /// </summary>
    public class CTimer
    {
        static readonly HashSet<CTimer> pending = new HashSet<CTimer>();
        readonly Timer timer;

        public CTimer(CTimerCallbackFunction callbackFunction, object userSpecific, long dueTime)
        {
            lock (pending)
            {
                pending.Add(this);
            }
            timer = new Timer(_ =>
            {
                lock (pending)
                {
                    pending.Remove(this);
                }
                timer.Dispose();
                callbackFunction(userSpecific);
            }, null, Timeout.Infinite, Timeout.Infinite);
            timer.Change(dueTime, Timeout.Infinite);
        }
    }
}
