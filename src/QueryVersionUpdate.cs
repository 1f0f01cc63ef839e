using System;
using System.Threading.Tasks;

namespace ListwareForArcGis.MDServices.TokenServer
{
    internal class QueryVersionUpdate
    {
        /// <summary>
        /// The add-in versions the token service asks for: below the minimum an update is
        /// mandatory, below the latest it is recommended.
        /// </summary>
        public class QueryVersionUpdateResp
        {
            public string MinimumVersion { get; set; }
            public string LatestVersion { get; set; }
        }

        /// <summary>
        /// Returns (mandatory update, recommended update); a failed lookup asks for neither.
        /// </summary>
        public static async Task<(bool, bool)> IsVersionGood()
        {
            QueryVersionUpdateResp resp = await MdHttpClient.GetJsonAsync<QueryVersionUpdateResp>(QueryCustomerInfo.ServiceUrl + "/QueryVersionUpdate");
            if (resp == null || !Version.TryParse(resp.MinimumVersion, out Version minimum) || !Version.TryParse(resp.LatestVersion, out Version latest))
            {
                return (false, false);
            }
            Version current = Version.Parse(Utility.GetVersion());
            return (current < minimum, current < latest);
        }
    }
}
