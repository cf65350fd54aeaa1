// Replacement for the outside networking package that src/ names: the user agent provider
// interface and a working retry helper, only the members that src/ calls.
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace OculusStudios.MetaNetworking.Utils
{
    /// <summary>
    /// Handed in by the caller; sets the headers of each request.
    /// </summary>
    public interface IMetaApiUserAgentProvider
    {
        void SetHeader(HttpRequestHeaders headers);
    }

    public static class AsyncRetry
    {
        /// <summary>
        /// Runs the action up to attempts times, again only when it throws TException; the last
        /// failure, or any other exception, goes through to the caller.
        /// </summary>
        public static async Task RetryOn<TException>(int attempts, Func<CancellationToken, Task> action, CancellationToken cancel) where TException : Exception
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await action(cancel);
                    return;
                }
                catch (TException) when (attempt < attempts)
                {
                }
            }
        }
    }
}
