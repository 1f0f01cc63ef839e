/*
 * Sends a contact verification request as JSON through MdHttpClient.PostJsonAsync to an endpoint
 * fixed when the class is first used. It returns the parsed response, or null.
 */
using System;
using System.Threading.Tasks;
using Polly;
using System.Net.Http;
using Polly.Retry;
using System.Xml.Serialization;
using Flurl.Http;

namespace ListwareForArcGis
{
    internal class PersonatorHelper
    {
        private static string serviceUrl;
        private static string apiEndpoint;

        /// <summary>
        /// A non-empty PersonatorURL setting replaces the default base. In either case
        /// "/doContactVerify" is appended, so the setting must hold the base without that path.
        /// </summary>
        static PersonatorHelper()
    {
            serviceUrl = "https://personator.service.example/v3/WEB/ContactVerify";
            apiEndpoint = "/doContactVerify";
            if (!string.IsNullOrEmpty(ListwareForArcGis.Properties.Settings.Default.PersonatorURL))
            {
                serviceUrl = ListwareForArcGis.Properties.Settings.Default.PersonatorURL;
            }
            serviceUrl = serviceUrl +apiEndpoint;
        }

        public static async Task<PersonatorInterface.Response> PostJsonAsync(PersonatorInterface.Request request)
        {
            // A null request or an empty CustomerID returns null without any network call, the
            // same value a failed call yields.
            if (request == null)
            {
                return null;
            }
            if(string.IsNullOrEmpty(request.CustomerID))
            {
                return null;
            }
            PersonatorInterface.Response rtnVal = null;
            try
            {
                rtnVal = await MdHttpClient.PostJsonAsync<PersonatorInterface.Response>(serviceUrl, request);
            }
            catch (Exception ex)
            {
                Logging.LogError("An error occurred calling Personator.", ex);
            }
            return rtnVal;
        }


    }
}
