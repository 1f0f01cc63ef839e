using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;
using ListwareForArcGis.Components.Personator;
using ListwareForArcGis.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ListwareForArcGis.Tests
{
    /// <summary>
    /// Plays ArcGIS Pro's part (a project, a layer with rows and a selection) and puts a responder
    /// in front of the services stand-in: each request goes on to the stand-in unless a test has
    /// queued a status for it (0 drops the connection).
    /// </summary>
    internal static class Host
    {
        public const string WizardId = "ListwareForArcGis_Module_PersonatorWizard";
        public static string Url;
        public static NameValueCollection LastHeaders;
        public static int Requests;
        public static Geodatabase Gdb;
        private static string standIn;
        private static readonly ConcurrentQueue<(int, string)> queued = new();
        private static readonly HttpClient forward = new();

        [ModuleInitializer]
        internal static void Start()
        {
            // Start without the log folder, so the error-log test shows that Logging makes it.
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvira DATA");
            if (Directory.Exists(logFolder))
                Directory.Delete(logFolder, true);

            standIn = "http://127.0.0.1:" + FreePort();
            ListwareServices.Program.Start(standIn + "/");
            Url = "http://127.0.0.1:" + FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Respond(context));
                }
            });
            Settings.Default.PersonatorURL = Url;
            Settings.Default.TokenURL = Url;
        }

        public static void Queue(int status, string body = "") => queued.Enqueue((status, body));

        private static async Task Respond(HttpListenerContext context)
        {
            LastHeaders = context.Request.Headers;
            Interlocked.Increment(ref Requests);
            HttpListenerResponse reply = context.Response;
            if (queued.TryDequeue(out var answer))
            {
                if (answer.Item1 == 0)
                {
                    reply.Abort();
                    return;
                }
                reply.StatusCode = answer.Item1;
                reply.OutputStream.Write(Encoding.UTF8.GetBytes(answer.Item2));
            }
            else
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), standIn + context.Request.RawUrl);
                if (context.Request.HasEntityBody)
                    request.Content = new StreamContent(context.Request.InputStream);
                using HttpResponseMessage response = await forward.SendAsync(request);
                reply.StatusCode = (int)response.StatusCode;
                await response.Content.CopyToAsync(reply.OutputStream);
            }
            reply.Close();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A project with one geodatabase and an active map view whose selected layer Parcels has
        /// the given rows (row i at "i main st apt i"), the first ones selected.
        /// </summary>
        public static FeatureLayer Layer(int rows, int selected)
        {
            Gdb = new Geodatabase("C:/Project/Project.gdb");
            Project.Current = new Project(Gdb);
            Table table = Gdb.CreateTable("Parcels");
            foreach (string field in new[] { "Addr", "City", "State", "Zip" })
                table.AddField(field, "TEXT");
            RowBuffer buffer = table.CreateRowBuffer();
            InsertCursor cursor = table.CreateInsertCursor();
            for (int i = 1; i <= rows; i++)
            {
                buffer["Addr"] = " " + i + " main st apt " + i;
                buffer["City"] = "springfield";
                buffer["State"] = "il";
                buffer["Zip"] = "62704-0001";
                cursor.Insert(buffer);
            }
            var layer = new FeatureLayer("Parcels", table);
            layer.Select(Enumerable.Range(1, selected).Select(i => (long)i));
            var map = new Map();
            map.Layers.Add(layer);
            MapView.Active = new MapView(map);
            MapView.Active.SelectedLayers.Add(layer);
            return layer;
        }

        /// <summary>
        /// Wizard data as set up and past the licence check (set here, as the token stand-in
        /// refuses every licence) with the Parcels columns and some outputs chosen.
        /// </summary>
        public static PersonatorWizardData Chosen() => new PersonatorWizardData
        {
            License = "test-licence",
            CustomerID = "test-customer",
            ShouldRun = true,
            SourceObjectIdName = "OBJECTID",
            InputColumnAddr1 = "Addr",
            InputColumnCity = "City",
            InputColumnState = "State",
            InputColumnPostalCode = "Zip",
            OutputColumnAddress1 = true,
            OutputColumnSuite = true,
            OutputColumnPostalCode = true,
            OutputColumnMAK = true,
        };

        public static PersonatorInterface.Request Request(string customerId) => new PersonatorInterface.Request
        {
            CustomerID = customerId,
            Records = new() { new PersonatorInterface.Requestrecord { RecordID = "7", AddressLine1 = " 12 elm st ste 5 ", PostalCode = "10001" } }
        };
    }
}
