/*
 * Exercises the add-in's service layer against the test host: the shared error log, the HTTP
 * client's retry and header rules, the two address-verification helpers, customer and version
 * lookups, credit estimation and the transmission reference. Several tests read or change shared
 * static state, such as the host's queued statuses and request counter and the minimum and latest
 * versions. The version test therefore restores those values in a finally block, so later tests
 * see them unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Flurl.Http;
using ListwareForArcGis.Components.Personator;
using ListwareForArcGis.MDServices.TokenServer;
using Xunit;

namespace ListwareForArcGis.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void LogErrorAppendsTheDescriptionAndTheMessagesToTheSharedLog()
        {
            // A fresh GUID makes the description unique, so the assertion can match only this
            // run's entry even though the log file is shared and keeps earlier entries.
            string description = "test entry " + Guid.NewGuid();
            Logging.LogError(description, new InvalidOperationException("outer", new Exception("inner cause")));

            string log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvira DATA/Listware for ArcGis/LWA.log"));
            // The expected entry puts the description, the outer message and the inner exception's
            // message on consecutive lines, so the nested cause must be logged as well.
            Assert.Contains(description + Environment.NewLine + "outer" + Environment.NewLine + "inner cause", log);
        }

        [Fact]
        public async Task SharedClientRetriesOnlyTransientStatusesAndSendsHeadersAndToken()
        {
            string url = Host.Url + "/QueryVersionUpdate";
            // With one 503 queued ahead of the normal answer, still getting a result shows that a
            // 503 is retried rather than returned.
            Host.Queue(503);
            var answer = await MdHttpClient.GetJsonAsync<QueryVersionUpdate.QueryVersionUpdateResp>(url, TimeSpan.FromSeconds(10), new { X_Trace = "t1" }, "token-1");
            Assert.Equal("1.0.0.0", answer.LatestVersion);
            // The token argument becomes a Bearer Authorization header, and the anonymous object's
            // X_Trace property is sent as X-Trace, since Flurl turns underscores in such property
            // names into hyphens.
            Assert.Equal("Bearer token-1", Host.LastHeaders["Authorization"]);
            Assert.Equal("t1", Host.LastHeaders["X-Trace"]);

            // A 500 is not retried: the overload given a timeout lets the FlurlHttpException
            // escape, while the overload without one returns null instead.
            Host.Queue(500);
            await Assert.ThrowsAsync<FlurlHttpException>(() => MdHttpClient.GetJsonAsync<QueryVersionUpdate.QueryVersionUpdateResp>(url, TimeSpan.FromSeconds(10)));
            Host.Queue(500);
            Assert.Null(await MdHttpClient.GetJsonAsync<QueryVersionUpdate.QueryVersionUpdateResp>(url));
        }

        [Fact]
        public async Task PersonatorHelperSendsOnlyRequestsWithACustomerIdAndRetriesThePost()
        {
            // The request counter is captured so the test can prove that a null request and an
            // empty customer ID are refused locally, before anything is sent.
            int requests = Host.Requests;
            Assert.Null(await PersonatorHelper.PostJsonAsync(null));
            Assert.Null(await PersonatorHelper.PostJsonAsync(Host.Request("")));
            Assert.Equal(requests, Host.Requests);

            Host.Queue(503);
            PersonatorInterface.Response response = await PersonatorHelper.PostJsonAsync(Host.Request("test-licence"));
            Assert.Equal("", response.TransmissionResults);
            Assert.Equal("12 ELM ST", response.Records.Single().AddressLine1);
            Assert.Equal("STE 5", response.Records.Single().Suite);
        }

        [Fact]
        public async Task UsPersonatorHelperRetriesTransientStatusesAndThrottlingAndReadsErrorBodies()
        {
            // Two queued failures, a 503 then a 429, must both be retried before the third request
            // returns the record.
            Host.Queue(503);
            Host.Queue(429);
            PersonatorInterface.Response response = await UsPersonatorHelper.ProcessRequestAsync(Host.Request("test-licence"));
            Assert.Equal("7", response.Records.Single().RecordID);
            Assert.Equal("10001", response.Records.Single().PostalCode);

            // A 400 is not retried, but its JSON body is still read, so its TransmissionResults
            // reaches the caller; a 500 gives null instead.
            Host.Queue(400, "{\"TransmissionResults\":\"bad request\"}");
            Assert.Equal("bad request", (await UsPersonatorHelper.ProcessRequestAsync(Host.Request("test-licence"))).TransmissionResults);
            Host.Queue(500);
            Assert.Null(await UsPersonatorHelper.ProcessRequestAsync(Host.Request("test-licence")));
        }

        [Fact]
        public async Task CustomerLookupNeedsALicenceAndTheTokenServiceRefusesIt()
        {
            // An empty licence returns null without a lookup, while any other licence gets a
            // refusal with a non-empty Result, no customer ID and zero credits.
            Assert.Null(await PersonatorWizard.GetCustomerInfoResp(""));
            QueryCustomerInfo.QueryCustomerInfoResp refusal = await PersonatorWizard.GetCustomerInfoResp("any-licence");
            Assert.NotEqual("", refusal.Result);
            Assert.Null(refusal.CustomerId);
            Assert.Equal(0, refusal.TotalCredits);
        }

        [Fact]
        public void CreditEstimateWeighsEachCostByItsChanceAndTruncates()
        {
            var info = new QueryCustomerInfo.QueryCustomerInfoResp
            {
                ProductRecord = new[]
                {
                    new QueryCustomerInfo.Productrecord { Cost = 2, ProbabilityOfSuccess = 0.5m },
                    new QueryCustomerInfo.Productrecord { Cost = 1, ProbabilityOfSuccess = 1.0m }
                }
            };
            // Each record costs the sum of Cost times ProbabilityOfSuccess, here 2 × 0.5 + 1 × 1.0
            // = 2, so 10 records give 20; 0.9 × 1 × 3 = 2.7 truncates to 2, and with no product
            // records the estimate is 0.
            Assert.Equal(20, info.EstimateCreditUsage(10));
            info.ProductRecord = new[] { new QueryCustomerInfo.Productrecord { Cost = 0.9m, ProbabilityOfSuccess = 1 } };
            Assert.Equal(2, info.EstimateCreditUsage(3));
            Assert.Equal(0, new QueryCustomerInfo.QueryCustomerInfoResp().EstimateCreditUsage(10));
        }

        [Fact]
        public async Task VersionCheckComparesWithTheMinimumAndLatestVersions()
        {
            Assert.Equal((false, false), await QueryVersionUpdate.IsVersionGood());
            try
            {
                ListwareServices.Program.LatestVersion = "1.0.1.0";
                Assert.Equal((false, true), await QueryVersionUpdate.IsVersionGood());
                ListwareServices.Program.MinimumVersion = "1.0.1.0";
                Assert.Equal((true, true), await QueryVersionUpdate.IsVersionGood());
                Host.Queue(0);
                Assert.Equal((false, false), await QueryVersionUpdate.IsVersionGood());
            }
            finally
            {
                // Both versions are static and shared with other tests, so they are put back even
                // when an assertion fails.
                ListwareServices.Program.MinimumVersion = ListwareServices.Program.LatestVersion = "1.0.0.0";
            }
        }

        [Fact]
        public void TransmissionReferenceNamesTheProductAndTheAddInVersion()
        {
            using JsonDocument reference = JsonDocument.Parse(TransmissionReference.GetString());
            Assert.Equal("LW4A", reference.RootElement.GetProperty("product").GetString());
            Assert.Equal("1.0.0.0", reference.RootElement.GetProperty("version").GetString());
        }
    }
}
