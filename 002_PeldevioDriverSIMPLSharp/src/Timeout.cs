/*
 * Raises a driver error after a delay unless cancelled first: the constructor starts a pool task
 * that sleeps the given seconds, then calls the callback with the stored error code only if Cancel
 * was not called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PeldevioDriverSIMPLSharp
{
    public partial class PeldevioDriver
    {
        public class Timeout
        {
            readonly CancellationTokenSource timeoutTokenSource;

            public Timeout(int timeoutInSeconds, DRIVER_ERROR_CODES error, Action<DRIVER_ERROR_CODES> ErrorOccured)
            {
                timeoutTokenSource = new CancellationTokenSource();
                var timeoutToken = timeoutTokenSource.Token;

                Task.Run(() =>
                {
                    // Cancel does not cut the sleep short; it only makes the callback be skipped.
                    Thread.Sleep(TimeSpan.FromSeconds(timeoutInSeconds));
                    if (!timeoutToken.IsCancellationRequested) ErrorOccured(error);
                });
            }

            public void Cancel()
            {
                timeoutTokenSource?.Cancel();
            }
        }
    }
}
