/*
 * Starts the built AlvaVio.exe under mono as a child process for each test, and checks its answers
 * to raw HTTP/1.1 requests by status code and JSON body. Each Service copies src/appsettings.json
 * into a temporary folder with a free port and an optional change, then waits for two lines of
 * standard output before any request is sent. The tests put OWOR rows in and read them back
 * directly over Npgsql, using the fixed connection string, so they share that database's state
 * with the service. Disposing a Service kills the process and deletes its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Npgsql;
using Xunit;

namespace AlvaVio.Tests
{
    // Runs the built service under mono against the stand-in's database (stubs/pgstart.sh must have run).
    public class ServiceTests
    {
        /// <summary>
        /// The leading CRLF makes this a second header line when it is appended to a request line,
        /// and "clave" matches the apiKey that the release test writes into the config.
        /// </summary>
        private const string Key = "\r\nX-Api-Key: clave";
        private const string Database = "Host=127.0.0.1;Port=55432;Database=ALVAVIO;Username=sapdi;Password=sapdi";

        [Fact]
        public void StartsAndAnswersHealthWithTheConfiguredCompanyDb()
        {
            using (var service = new Service(null))
            {
                // StartLines holds the first two lines the process printed, so these asserts
                // depend on their exact text and order.
                Assert.Equal("[AlvaVio] escuchando en http://127.0.0.1:" + service.Port, service.StartLines[0]);
                Assert.Equal("[AlvaVio] SAP DI: 127.0.0.1:55432 / ALVAVIO", service.StartLines[1]);
                var response = service.Send("GET /health HTTP/1.1");
                Assert.Equal(200, response.Status);
                Assert.True((bool)response.Json["success"]);
                Assert.Equal("ALVAVIO", (string)response.Json["companyDb"]);
            }
        }

        [Fact]
        public void ConnectTestOpensTheDiConnectionAndReportsARefusedOne()
        {
            using (var service = new Service(null))
            {
                var response = service.Send("GET /connect-test HTTP/1.1");
                Assert.Equal(200, response.Status);
                Assert.True((bool)response.Json["Connected"]);
            }

            // A wrong dbPassword should make the DI connection fail, which the service is expected
            // to report as 502 with Connected false.
            using (var service = new Service(config => config["dbPassword"] = "wrong"))
            {
                var response = service.Send("GET /connect-test HTTP/1.1");
                Assert.Equal(502, response.Status);
                Assert.False((bool)response.Json["Connected"]);
                Assert.StartsWith("DI API connect ", (string)response.Json["Message"]);
            }
        }

        [Fact]
        public void ReleaseTurnsAPlannedOrderReleasedAndRefusesTheRest()
        {
            // The requests address orders by DocNum and the responses report DocEntry, so 9001
            // goes with 9101. 9003 is stored as "L", the closed letter, and 9004 is removed so
            // that it does not exist.
            PutOrder(9101, 9001, "P");
            PutOrder(9102, 9002, "P");
            PutOrder(9103, 9003, "L");
            PutOrder(9104, 9004, null);
            using (var service = new Service(config => config["apiKey"] = "clave"))
            {
                var response = service.Send("POST /api/workorders/9001/release HTTP/1.1");
                // Without the X-Api-Key header the request is refused and the row must stay
                // unchanged.
                Assert.Equal(401, response.Status);
                Assert.Equal("P", OrderStatus(9101));

                response = service.Send("POST /api/workorders/9001/release HTTP/1.1" + Key);
                Assert.Equal(200, response.Status);
                Assert.Equal(9101, (int)response.Json["DocEntry"]);
                Assert.Equal("P", (string)response.Json["PreviousOworStatus"]);
                Assert.Equal("R", (string)response.Json["OworStatus"]);
                Assert.True((bool)response.Json["Changed"]);
                Assert.Equal("R", OrderStatus(9101));

                // Releasing an order that is already released still answers 200, but with Changed
                // false.
                response = service.Send("POST /api/workorders/9001/release HTTP/1.1" + Key);
                Assert.Equal(200, response.Status);
                Assert.False((bool)response.Json["Changed"]);

                response = service.Send("POST /api/productionorder/releasebydocnum/9002 HTTP/1.1" + Key);
                Assert.Equal(200, response.Status);
                Assert.Equal("R", OrderStatus(9102));

                response = service.Send("POST /api/workorders/9004/release HTTP/1.1" + Key);
                Assert.Equal(502, response.Status);
                Assert.Equal("No existe Work Order con OWOR.DocNum 9004", (string)response.Json["Message"]);

                response = service.Send("POST /api/workorders/9003/release HTTP/1.1" + Key);
                Assert.Equal(502, response.Status);
                Assert.StartsWith("DI API ", (string)response.Json["Message"]);
                Assert.Equal("L", OrderStatus(9103));
            }
        }

        [Fact]
        public void OtherRoutesAnswer404AndAnEmptyRequest400()
        {
            using (var service = new Service(null))
            {
                Assert.Equal(404, service.Send("GET /api/workorders HTTP/1.1").Status);
                Assert.Equal(404, service.Send("GET /api/workorders/9001/release HTTP/1.1").Status);
                // Send still appends the Host header and the blank line, so the service sees an
                // empty request line.
                Assert.Equal(400, service.Send("").Status);
            }
        }

        // Leaves OWOR with the order, or without it when status is null.
        private static void PutOrder(int docEntry, int docNum, string status)
        {
            // Deleting by either key clears any row left from an earlier run that shares the
            // DocEntry or the DocNum, so the insert cannot clash with it.
            Sql("DELETE FROM \"OWOR\" WHERE \"DocEntry\" = @docEntry OR \"DocNum\" = @docNum", docEntry, docNum, status);
            if (status != null)
            {
                Sql("INSERT INTO \"OWOR\" (\"DocEntry\", \"DocNum\", \"Status\") VALUES (@docEntry, @docNum, @status)", docEntry, docNum, status);
            }
        }

        private static string OrderStatus(int docEntry)
        {
            // Sql always binds all three parameters, so 0 and "" only fill docNum and status. This
            // gives null when no row matches.
            return (string)Sql("SELECT \"Status\" FROM \"OWOR\" WHERE \"DocEntry\" = @docEntry", docEntry, 0, "");
        }

        /// <summary>
        /// Every parameter is bound whether or not the statement uses it. A null status is sent as
        /// "", and the result is the first column of the first row, or null when there is none.
        /// </summary>
        private static object Sql(string sql, int docEntry, int docNum, string status)
        {
            using (var connection = new NpgsqlConnection(Database))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("docEntry", docEntry);
                command.Parameters.AddWithValue("docNum", docNum);
                command.Parameters.AddWithValue("status", status ?? "");
                return command.ExecuteScalar();
            }
        }
    }

    // The built AlvaVio.exe under mono, in a folder of its own with src/appsettings.json on a free port.
    internal sealed class Service : IDisposable
    {
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// Each instance gets a folder of its own, which Dispose deletes.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("alvavio").FullName;
        private readonly Process process;

        public Service(Action<JsonObject> change)
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // that the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The change runs after listenPort is set, so it can override any key, the port
            // included.
            var config = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "src", "appsettings.json"))).AsObject();
            config["listenPort"] = Port;
            change?.Invoke(config);
            // The copy goes into the folder that becomes the process's working directory.
            File.WriteAllText(Path.Combine(folder, "appsettings.json"), config.ToJsonString());

            // The path is fixed to the Debug net48 build output, so the program must already be
            // built.
            var exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "AlvaVio.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true
            });
            // Each ReadLine blocks until the service prints a line, which makes these two reads
            // the wait for start-up. If the process exits early they give null.
            StartLines = new[] { process.StandardOutput.ReadLine(), process.StandardOutput.ReadLine() };
        }

        public int Port { get; }
        public string[] StartLines { get; }

        public (int Status, JsonNode Json) Send(string requestLine)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                var stream = client.GetStream();
                // Only a request line, a Host header and a blank line are sent, with no body.
                var request = Encoding.ASCII.GetBytes(requestLine + "\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // ReadToEnd returns only when the service closes the connection after its
                // response.
                var response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // The body starts after the first blank line. The status is the second
                // space-separated token, so "HTTP/1.1 404 Not Found" gives 404. JsonNode.Parse
                // throws if the body is not JSON, so every response read here, 400 and 404
                // included, must carry a JSON body.
                var body = response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
                return (int.Parse(response.Split(' ')[1]), JsonNode.Parse(body));
            }
        }

        public void Dispose()
        {
            process.Kill();
            // Waiting for the exit comes before deleting the folder, because the folder is the
            // process's working directory.
            process.WaitForExit();
            Directory.Delete(folder, true);
        }

        private static string FindRoot(string directory)
        {
            // Walks up from the test output directory to the first ancestor that holds
            // src/appsettings.json. If none does, GetDirectoryName returns null at the root and
            // Path.Combine throws ArgumentNullException.
            while (!File.Exists(Path.Combine(directory, "src", "appsettings.json")))
            {
                directory = Path.GetDirectoryName(directory);
            }

            return directory;
        }
    }
}
