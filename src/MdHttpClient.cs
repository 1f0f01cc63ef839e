/*
 * Wraps Flurl HTTP calls that read or send JSON in a Polly retry policy, built fresh by
 * BuildRetryPolicy for each request. A request that times out, or fails with a status code listed
 * in IsTransientError, is retried up to three times after waits of 2, 4 and 8 seconds. The
 * one-argument GetJsonAsync and PostJsonAsync log any failure left after the retries and return
 * default(T). The overload taking timeout, headers and token lets that exception reach the caller.
 */
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Flurl.Http;
using Polly;
using Polly.Retry;
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ListwareForArcGis
{
    internal class MdHttpClient
    {
        private const int MAXRETRY = 3;

        /// <summary>
        /// Passes headers, timeout and bearer token through Flurl. There is no try/catch here, so a
        /// failure left after the retries propagates to the caller.
        /// </summary>
        public static async Task<T> GetJsonAsync<T>(string url, TimeSpan timeout, object headers = null, string bearerToken = null)
        {

            return await (BuildRetryPolicy()).ExecuteAsync(async token =>
            {
                return await url.WithHeaders(headers)
                    .WithTimeout(timeout)
                    .WithOAuthBearerToken(bearerToken).GetJsonAsync<T>()
                    .ConfigureAwait(false);
            }, CancellationToken.None);
        }

        /// <summary>
        /// Any exception left after the retries is logged and default(T) is returned, so a
        /// reference-type caller must check for null.
        /// </summary>
        public static async Task<T> GetJsonAsync<T>(string url)
        {
            T rtnVal = default(T);
            try
            {
                rtnVal = await (BuildRetryPolicy()).ExecuteAsync(async token =>
                {
                    return await url.GetJsonAsync<T>()
                        .ConfigureAwait(false);
                }, CancellationToken.None);
            }

            catch (Exception ex)
            {
                Logging.LogError("An error occurred calling a service using Get.", ex);
            }
            return rtnVal;
        }

        public static async Task<T> PostJsonAsync<T>(string url, Object objectToPost)
        {
            Uri uri;
            T rtnVal = default(T);
            try
            {
                // The Uri is built inside the try, so a malformed url is logged like a failed call
                // instead of throwing.
                uri = new Uri(url);
                rtnVal = await (BuildRetryPolicy()).ExecuteAsync(async token =>
                {
                    return await uri.WithHeader("Content-Type", "application/json")
                        .PostJsonAsync(objectToPost)
                        .ReceiveJson<T>()
                        .ConfigureAwait(false);
                }, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Logging.LogError("An error occurred calling a service using Post.", ex);
            }
            return rtnVal;
        }

        private static AsyncRetryPolicy BuildRetryPolicy()
        {
            return Policy
                .Handle<FlurlHttpTimeoutException>()
                .Or<FlurlHttpException>(IsTransientError)
                .WaitAndRetryAsync(
                    MAXRETRY,
                    retryAttempt => RetryWaitTime(retryAttempt)
                );
        }

        private static TimeSpan RetryWaitTime(int retryAttempt)
        {
            // retryAttempt counts from 1, so the three retries wait 2, 4 and 8 seconds.
            return TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
        }

        private static bool IsTransientError(FlurlHttpException exception)
        {
            var retryCodes = new[] { 401, 408, 502, 503, 504 };
            // A failure with no status code, such as a request that never got a response, is not
            // retried unless it is a timeout.
            if (exception.StatusCode.HasValue)
            {
                return retryCodes.Contains(exception.StatusCode.Value);
            }
            return false;
        }

    }
}
