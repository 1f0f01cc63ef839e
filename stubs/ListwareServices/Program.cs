// A stand-in for the two outside web services the add-in calls, not those services: the Personator
// contact verification service (POST .../doContactVerify) and the token service
// (GET .../QueryCustomerInfo, GET .../QueryVersionUpdate), both served on one loopback prefix.
// Personator's answers are worked out here from each request record. The token service is the
// licence server, so this stand-in refuses every licence: nothing makes it accept one.
// Start: dotnet run --project stubs/ListwareServices -- http://127.0.0.1:5080/ [minimum latest]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ListwareServices
{
    public class Program
    {
        public class RequestRecord
        {
            public string RecordID { get; set; }
            public string AddressLine1 { get; set; }
            public string AddressLine2 { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string PostalCode { get; set; }
        }

        public class Request
        {
            public string CustomerID { get; set; }
            public List<RequestRecord> Records { get; set; }
        }

        /// <summary>
        /// The add-in versions the version lookup answers; by default the version the add-in's
        /// build file sets, so no update is asked for.
        /// </summary>
        public static string MinimumVersion = "1.0.0.0";
        public static string LatestVersion = "1.0.0.0";

        private static readonly JsonSerializerOptions readOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly Regex suitePart = new(@"^(.+?)\s*(#.*|\b(?:APT|STE|SUITE|UNIT)\b.*)$");

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            if (args.Length > 2)
            {
                MinimumVersion = args[1];
                LatestVersion = args[2];
            }
            using HttpListener listener = Start(prefix);
            Console.WriteLine("Personator and token service stand-in on " + prefix + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves both services on the prefix until the returned listener is stopped.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            });
            return listener;
        }

        private static void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            object answer = null;
            int status = 200;
            try
            {
                if (path.EndsWith("/doContactVerify") && context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    answer = ContactVerify(JsonSerializer.Deserialize<Request>(body, readOptions));
                }
                else if (path.EndsWith("/QueryCustomerInfo"))
                    answer = new { Result = "The license was refused.", CustomerId = (string)null, TotalCredits = 0 };
                else if (path.EndsWith("/QueryVersionUpdate"))
                    answer = new { MinimumVersion, LatestVersion };
                else
                    status = 404;
            }
            catch (JsonException ex)
            {
                status = 400;
                answer = new { TransmissionResults = ex.Message };
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            if (answer != null)
                context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(answer));
            context.Response.Close();
        }

        private static object ContactVerify(Request request)
        {
            if (string.IsNullOrEmpty(request?.CustomerID))
                return new { TransmissionResults = "No CustomerID was given.", Records = Array.Empty<object>() };
            return new { TransmissionResults = "", Records = (request.Records ?? new()).Select(Standardise).ToList() };
        }

        /// <summary>
        /// Trims and upper-cases the address, moves a trailing suite into Suite, keeps five digits
        /// of the postal code and keys the address with and without its suite.
        /// </summary>
        private static object Standardise(RequestRecord record)
        {
            string line1 = Clean(record.AddressLine1), line2 = Clean(record.AddressLine2), suite = "";
            Match match = suitePart.Match(line1);
            if (match.Success)
            {
                line1 = match.Groups[1].Value;
                suite = match.Groups[2].Value;
            }
            string city = Clean(record.City), state = Clean(record.State);
            string postalCode = new string((record.PostalCode ?? "").Where(char.IsDigit).Take(5).ToArray());
            string address = string.Join("|", line1, line2, city, state, postalCode);

            var results = new List<string>();
            if (line1 == "" && line2 == "")
                results.Add("NO_ADDRESS_LINE");
            if (postalCode == "" && (city == "" || state == ""))
                results.Add("NO_CITY_STATE_OR_POSTAL_CODE");
            return new
            {
                record.RecordID,
                AddressLine1 = line1,
                AddressLine2 = line2,
                Suite = suite,
                City = city,
                State = state,
                PostalCode = postalCode,
                NorviraAddressKey = Key(address + "|" + suite),
                NorviraAddressKeyBase = Key(address),
                Results = results.Count == 0 ? "ADDRESS_COMPLETE" : string.Join(",", results)
            };
        }

        private static string Clean(string value) => (value ?? "").Trim().ToUpperInvariant();

        /// <summary>
        /// A ten-digit FNV-1a hash, the same from run to run.
        /// </summary>
        private static string Key(string text)
        {
            ulong hash = 14695981039346656037;
            foreach (char c in text)
                hash = (hash ^ c) * 1099511628211;
            return (hash % 10_000_000_000).ToString("D10");
        }
    }
}
