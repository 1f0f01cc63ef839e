/*
 * Posts a contact verification request as JSON through one shared HttpClient and deserializes the
 * reply with System.Text.Json; after any failure it logs and returns null.
 * ActualCallToWebServiceAsync holds the retry loop. Too-many-requests answers wait out a throttle
 * window kept in Utility.throttleLastGood. Transient status codes and exceptions are retried, and
 * the body is kept for success, 400 and 422 answers. The client sends Connection: close and gives
 * up after 60 seconds.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Polly;
using System.Threading;
using System.Net.Http;
using Polly.Retry;
using System.Xml.Serialization;
using Flurl.Http;
using System.Net;

namespace ListwareForArcGis
{
    internal class UsPersonatorHelper
    {
        /// <summary>
        /// Created once in the static constructor and shared by every call, so its timeout and
        /// headers apply to all requests.
        /// </summary>
        static HttpClient client;
        private static string serviceUrl;
        private static string apiEndpoint;

        private const int MAXRETRY = 3;

        /// <summary>
        /// Builds the same endpoint as PersonatorHelper: the PersonatorURL setting or the default
        /// base, with "/doContactVerify" appended.
        /// </summary>
        static UsPersonatorHelper()
        {
            serviceUrl = "https://personator.service.example/v3/WEB/ContactVerify";
            apiEndpoint = "/doContactVerify";
            if (!string.IsNullOrEmpty(ListwareForArcGis.Properties.Settings.Default.PersonatorURL))
            {
                serviceUrl = ListwareForArcGis.Properties.Settings.Default.PersonatorURL;
            }
            serviceUrl = serviceUrl + apiEndpoint;
            client = new HttpClient();
            client.Timeout = TimeSpan.FromMilliseconds(60000);
            // close the session immediately to not throttle.
            try
            {
                client.DefaultRequestHeaders.ConnectionClose = true; //set KeepAlive to false;
            }
            catch (System.Exception ex) { /* just carry on if this fails*/ }
        }

        public static async Task<PersonatorInterface.Response> ProcessRequestAsync(PersonatorInterface.Request request)
        {
            PersonatorInterface.Response rtnVal = null;

            try
            {
                string responseBody = await ActualCallToWebServiceAsync(request);

                // An empty body comes back after the attempts run out or for a non-retried error
                // status, and yields null without deserializing.
                if (!string.IsNullOrEmpty(responseBody))
                {
                    rtnVal = System.Text.Json.JsonSerializer.Deserialize<PersonatorInterface.Response>(responseBody);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("An error occurred calling USPersonator.", ex);
            }
            return rtnVal;
        }

        private static async Task<string> ActualCallToWebServiceAsync(PersonatorInterface.Request request)
        {
            string rtnVal = string.Empty;
            bool success = false;
            int count = 0;
            // At most three attempts are made; any exception other than the throttling case counts
            // as an attempt and is logged.
            while (count < MAXRETRY && !success)
            {
                count++;

                try
                {
                    // The content and the message are rebuilt on each attempt, because HttpClient
                    // will not send the same HttpRequestMessage twice.
                    var jsonRequest = new StringContent(System.Text.Json.JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                    var httpRequestMessage = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(serviceUrl),
                        Content = jsonRequest
                    };

                    // The token cancels after 60 seconds. The resulting cancellation exception is
                    // caught below, logged and counted as an attempt.
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(60000);
                    using (var response = await client.SendAsync(httpRequestMessage, cts.Token)) {
                        // A throttled answer goes to the throttling wait below and is not counted.
                        if (response.StatusCode == HttpStatusCode.TooManyRequests)
                            throw new HttpRequestException(response.ReasonPhrase, null, response.StatusCode);
                        // Set before the status checks, so any answer other than a transient code
                        // ends the loop. Only 2xx, 400 and 422 bodies are read; any other status
                        // leaves an empty string.
                        success = true;
                        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.UnprocessableEntity)
                        {
                            using (HttpContent content = response.Content)
                            {
                                rtnVal = await content.ReadAsStringAsync();
                            }
                        }
                        else
                        {
                            // A transient code is retried at once, with no wait between attempts.
                            if (IsTransientError(response.StatusCode))
                            {
                                success = false;
                            }
                        }
                    }
                }
                catch (HttpRequestException wex)
                {
                    if (wex.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        count--; //do not count this as a retry
                        DateTime now = System.DateTime.Now;
                        // ms is what is left of one second since throttleLastGood. Example: 300 ms
                        // after it, ms is 700 and the thread sleeps 700 ms. At 1500 ms after it,
                        // ms is -500, so the thread sleeps Utility.WhiteListThrottlingTimeout
                        // instead. Thread.Sleep blocks the calling thread.
                        int ms = 1000 - (int) (now - Utility.throttleLastGood).TotalMilliseconds;
                        if (ms <= 0 || ms > 1000)
                        {
                            System.Threading.Thread.Sleep(Utility.WhiteListThrottlingTimeout);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(ms);
                        }
                        // Stamped after the sleep, so the next throttled answer measures its
                        // window from here.
                        Utility.throttleLastGood = System.DateTime.Now;
                    }
                    else
                    {
                        Logging.LogError("An error occurred calling USPersonator.", wex);
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    Logging.LogError("An error occurred calling USPersonator.", ex);
                }
            }
            return rtnVal;
        }

        /// <summary>
        /// Unlike the list in MdHttpClient, 401 is not retried here.
        /// </summary>
        private static bool IsTransientError(System.Net.HttpStatusCode statusCode)
        {
            var retryCodes = new[] { 408, 502, 503, 504 };
            return retryCodes.Contains((int)statusCode);
        }

    }
}
