/*
 * Queries the token service for a customer's credits, product records and package records, and
 * estimates how many credits a run will use. GetJsonAsync builds a GET query from the license,
 * product ids and packages. MdHttpClient retries the call and deserializes the answer into
 * QueryCustomerInfoResp; a failure is logged there and yields null. EstimateCreditUsage works only
 * on the returned ProductRecord array.
 */
using Flurl.Http;
using Polly;
using System;
using System.Threading.Tasks;
using System.Web;

namespace ListwareForArcGis
{
    internal class QueryCustomerInfo
    {
        public class QueryCustomerInfoResp
        {
            public string Result { get; set; }
            public string CustomerId { get; set; }
            public int TotalCredits { get; set; }
            public int TotalProductRecords { get; set; }
            public int TotalPackageRecords { get; set; }
            public Productrecord[] ProductRecord { get; set; }
            public Packagerecord[] PackageRecord { get; set; }

            /// <summary>
            /// Sums Cost times ProbabilityOfSuccess over every product and multiplies that by the
            /// record count, truncating toward zero. Example: costs 2 and 1 with probabilities 0.5
            /// and 1 give 2 per record, so 1000 records estimate 2000 credits. At 0.5 per record, 3
            /// records give 1.5, returned as 1. A null ProductRecord returns 0.
            /// </summary>
            public long EstimateCreditUsage(long records)
            {
                if(ProductRecord == null)
                {
                    return 0;
                }
                decimal minCost = 0;
                for(int i=0;i< ProductRecord.Length;i++)
                {
                    minCost += (ProductRecord[i].Cost * ProductRecord[i].ProbabilityOfSuccess); //this is estimated
                }
                long rtnValMin = (long)(records * minCost);
                return rtnValMin;
            }
        }

        public class Productrecord
        {
            public string Product { get; set; }
            public string Description { get; set; }
            public decimal Price { get; set; }
            public decimal Cost { get; set; }
            public decimal ProbabilityOfSuccess { get; set; }
        }

        public class Packagerecord
        {
            public string Package { get; set; }
            public string Status { get; set; }
        }


        private static string serviceUrl;

        /// <summary>
        /// The token service, which also answers the version lookup.
        /// </summary>
        internal static string ServiceUrl => serviceUrl;

        /// <summary>
        /// A non-empty TokenURL setting replaces the default service base.
        /// </summary>
        static QueryCustomerInfo()
        {
            serviceUrl = "https://creditservice.service.example/v3/json/service.svc";
            if (!string.IsNullOrEmpty(ListwareForArcGis.Properties.Settings.Default.TokenURL))
            {
                serviceUrl = ListwareForArcGis.Properties.Settings.Default.TokenURL;
            }
        }

        public async Task<QueryCustomerInfoResp> GetJsonAsync(string license, string productIds, string packages)
        {
            // A null or empty license returns null without sending a request.
            if (string.IsNullOrEmpty(license))
            {
                return null;
            }
            QueryCustomerInfoResp queryCustomerInfoResp = await MdHttpClient.GetJsonAsync<QueryCustomerInfoResp>(serviceUrl + "/QueryCustomerInfo?L=" + HttpUtility.UrlEncode(license)
                + "&P=" + HttpUtility.UrlEncode(productIds)
                + "&K=" + HttpUtility.UrlEncode(packages));
            return queryCustomerInfoResp;
        }
    }
}
