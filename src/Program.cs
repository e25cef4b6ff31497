/*
 * A small HTTP/1.1 server, built directly on a TCP listener, that releases SAP Business One
 * production orders through the DI API. Main loads the settings once into Config and then hands
 * each accepted connection to the thread pool, where HandleClient reads the request line and
 * headers and routes to a health check, a connection test, or a release. A release takes SapLock,
 * opens a fresh DI API connection, resolves the order's DocNum to its DocEntry with a query on
 * OWOR, sets the status to released and reads the stored status back. Every reply is a JSON body
 * written by WriteJson, after which the connection is closed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using SAPbobsCOM;

namespace AlvaVio
{
    internal static class Program
    {
        /// <summary>
        /// Serializes ReleaseByDocNum so only one release connection and update runs at a time;
        /// TestConnection does not take it.
        /// </summary>
        private static readonly object SapLock = new object();
        /// <summary>
        /// Assigned once in Main before any client thread starts, and only read afterwards.
        /// </summary>
        private static AppConfig Config;

        private static void Main()
        {
            // Throws if the file is missing or listenPort is not numeric, ending the process
            // before it listens.
            Config = AppConfig.Load("appsettings.json");

            var listener = new TcpListener(IPAddress.Parse(Config.ListenHost), Config.ListenPort);
            listener.Start();
            Console.WriteLine("[AlvaVio] escuchando en http://{0}:{1}", Config.ListenHost, Config.ListenPort);
            Console.WriteLine("[AlvaVio] SAP DI: {0} / {1}", Config.SapServer, Config.CompanyDb);

            // Never exits; queuing each client lets accepting continue while a slow DI API call is
            // running.
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => HandleClient(client));
            }
        }

        private static void HandleClient(TcpClient client)
        {
            // Disposing the client closes the connection after one response, which matches the
            // "Connection: close" header WriteJson sends.
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    // leaveOpen keeps the stream usable for WriteJson after reading; any request
                    // body is never read.
                    var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
                    var requestLine = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(requestLine))
                    {
                        WriteJson(stream, 400, new { success = false, message = "Bad request" });
                        return;
                    }

                    // For "POST /api/workorders/123/release HTTP/1.1" this gives method POST and
                    // path /api/workorders/123/release; a query string stays in the path and makes
                    // the route patterns fail.
                    var parts = requestLine.Split(' ');
                    var method = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
                    var path = parts.Length > 1 ? parts[1] : "";

                    string apiKey = null;
                    // Reads until the blank line that ends the headers, or until end of stream
                    // when ReadLine returns null; only X-Api-Key is kept, the last one winning,
                    // and Substring(10) skips the ten characters of "X-Api-Key:".
                    while (true)
                    {
                        var header = reader.ReadLine();
                        if (string.IsNullOrEmpty(header)) break;
                        if (header.StartsWith("X-Api-Key:", StringComparison.OrdinalIgnoreCase)) apiKey = header.Substring(10).Trim();
                    }

                    // The health and connect-test routes are answered without checking the API
                    // key.
                    if (method == "GET" && path == "/health")
                    {
                        WriteJson(stream, 200, new { success = true, service = "pelrozo-di-service", companyDb = Config.CompanyDb });
                        return;
                    }

                    if (method == "GET" && path == "/connect-test")
                    {
                        var test = TestConnection();
                        WriteJson(stream, test.Success ? 200 : 502, test);
                        return;
                    }

                    // Two equivalent route shapes are accepted, case-insensitively and with an
                    // optional trailing slash; the captured group holds digits only.
                    var match = Regex.Match(path, @"^/api/workorders/(\d+)/release/?$", RegexOptions.IgnoreCase);
                    if (!match.Success)
                    {
                        match = Regex.Match(path, @"^/api/productionorder/releasebydocnum/(\d+)/?$", RegexOptions.IgnoreCase);
                    }

                    if (method == "POST" && match.Success)
                    {
                        // With no apiKey configured every release request gets 401, so releasing
                        // stays disabled until a key is set; the comparison is exact and
                        // case-sensitive.
                        if (string.IsNullOrEmpty(Config.ApiKey) || apiKey != Config.ApiKey)
                        {
                            WriteJson(stream, 401, new { success = false, message = "No autorizado: falta la cabecera X-Api-Key o no es valida" });
                            return;
                        }

                        // The pattern guarantees digits, but a value above 2147483647 makes
                        // int.Parse throw, which the catch below turns into a 500.
                        var docNum = int.Parse(match.Groups[1].Value);
                        var result = ReleaseByDocNum(docNum);
                        WriteJson(stream, result.Success ? 200 : 502, result);
                        return;
                    }

                    // Also reached when a release path is sent with a method other than POST.
                    WriteJson(stream, 404, new { success = false, message = "Ruta no encontrada. Usa POST /api/workorders/{docNum}/release" });
                }
                catch (Exception ex)
                {
                    // Writing can itself fail if the client has gone away; that second failure is
                    // swallowed so the thread-pool work item ends quietly.
                    try
                    {
                        WriteJson(client.GetStream(), 500, new { success = false, message = ex.Message });
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns a result on every path instead of throwing: already-released orders succeed with
        /// Changed false and no update, and the finally block disconnects and releases the COM
        /// objects whatever happened.
        /// </summary>
        private static ReleaseResult ReleaseByDocNum(int docNum)
        {
            lock (SapLock)
            {
                Company company = null;
                ProductionOrders po = null;
                try
                {
                    company = ConnectCompany();
                    // Created before the lookup so the finally block releases it on every return
                    // path.
                    po = (ProductionOrders)company.GetBusinessObject(BoObjectTypes.oProductionOrders);
                    var docEntry = FindDocEntryByDocNum(company, docNum);
                    if (docEntry <= 0)
                    {
                        return ReleaseResult.Fail("No existe Work Order con OWOR.DocNum " + docNum, docNum, 0, null);
                    }

                    if (!po.GetByKey(docEntry))
                    {
                        return ReleaseResult.Fail("DI API no encontro Production Order DocEntry " + docEntry, docNum, docEntry, null);
                    }

                    var statusBefore = StatusToOwor(po.ProductionOrderStatus);
                    // Makes the call idempotent: repeating a release returns success without
                    // calling Update.
                    if (statusBefore == "R")
                    {
                        return ReleaseResult.Ok(docNum, docEntry, statusBefore, "R", false);
                    }

                    po.ProductionOrderStatus = BoProductionOrderStatusEnum.boposReleased;
                    if (po.Update() != 0)
                    {
                        int errCode;
                        string errMsg;
                        // GetLastError reports the failure of the last call on this company, here
                        // the Update.
                        company.GetLastError(out errCode, out errMsg);
                        return ReleaseResult.Fail("DI API " + errCode + ": " + errMsg, docNum, docEntry, statusBefore);
                    }

                    // The status is read back from OWOR rather than assumed; for example "P"
                    // before and "R" after gives Changed true.
                    var statusAfter = ReadOworStatus(company, docEntry);
                    return ReleaseResult.Ok(docNum, docEntry, statusBefore, statusAfter, statusBefore != statusAfter);
                }
                catch (Exception ex)
                {
                    // DocEntry is reported as 0 here even if it had already been resolved.
                    return ReleaseResult.Fail(ex.Message, docNum, 0, null);
                }
                finally
                {
                    // The production order is released before the company it came from is
                    // disconnected and released.
                    ReleaseComObject(po);
                    if (company != null && company.Connected) company.Disconnect();
                    ReleaseComObject(company);
                }
            }
        }

        /// <summary>
        /// Opens and immediately closes a connection, reporting configured server names either way;
        /// Success is true only when Connect returned 0.
        /// </summary>
        private static ConnectionTestResult TestConnection()
        {
            Company company = null;
            try
            {
                company = ConnectCompany();
                return new ConnectionTestResult
                {
                    Success = true,
                    Connected = company.Connected,
                    CompanyDb = company.CompanyDB,
                    Server = Config.SapServer,
                    LicenseServer = Config.LicenseServer
                };
            }
            catch (Exception ex)
            {
                return new ConnectionTestResult
                {
                    Success = false,
                    Connected = false,
                    Message = ex.Message,
                    CompanyDb = Config.CompanyDb,
                    Server = Config.SapServer,
                    LicenseServer = Config.LicenseServer
                };
            }
            finally
            {
                if (company != null && company.Connected) company.Disconnect();
                ReleaseComObject(company);
            }
        }

        /// <summary>
        /// Builds a new connection on each call, with SLDServer set to the same value as
        /// LicenseServer and the database type fixed to HANA; on a non-zero Connect result it
        /// throws with the DI API code and message, and on success the caller must disconnect and
        /// release it.
        /// </summary>
        private static Company ConnectCompany()
        {
            var company = new CompanyClass();
            company.Server = Config.SapServer;
            company.LicenseServer = Config.LicenseServer;
            company.SLDServer = Config.LicenseServer;
            company.CompanyDB = Config.CompanyDb;
            company.UserName = Config.SapUser;
            company.Password = Config.SapPassword;
            company.DbUserName = Config.DbUser;
            company.DbPassword = Config.DbPassword;
            company.DbServerType = BoDataServerTypes.dst_HANADB;
            company.language = BoSuppLangs.ln_English;

            if (company.Connect() != 0)
            {
                int errCode;
                string errMsg;
                company.GetLastError(out errCode, out errMsg);
                throw new Exception("DI API connect " + errCode + ": " + errMsg);
            }

            return company;
        }

        private static int FindDocEntryByDocNum(Company company, int docNum)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            try
            {
                // docNum is an int, so only digits are concatenated; identifiers are double-quoted
                // as HANA expects, and if several rows match, the first is used.
                rs.DoQuery("SELECT \"DocEntry\" FROM \"OWOR\" WHERE \"DocNum\" = " + docNum);
                if (rs.EoF) return 0;
                return Convert.ToInt32(rs.Fields.Item("DocEntry").Value);
            }
            finally
            {
                ReleaseComObject(rs);
            }
        }

        private static string ReadOworStatus(Company company, int docEntry)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            try
            {
                rs.DoQuery("SELECT \"Status\" FROM \"OWOR\" WHERE \"DocEntry\" = " + docEntry);
                // Empty string when no row matches, which then differs from any status letter in
                // the Changed comparison.
                if (rs.EoF) return "";
                return Convert.ToString(rs.Fields.Item("Status").Value);
            }
            finally
            {
                ReleaseComObject(rs);
            }
        }

        private static void ReleaseComObject(object comObject)
        {
            // Null and non-COM values pass through without effect.
            if (comObject != null && Marshal.IsComObject(comObject)) Marshal.ReleaseComObject(comObject);
        }

        /// <summary>
        /// Maps the DI enum to the single-letter OWOR Status codes so it can be compared with
        /// ReadOworStatus; any other value falls back to the enum name.
        /// </summary>
        private static string StatusToOwor(BoProductionOrderStatusEnum status)
        {
            switch (status)
            {
                case BoProductionOrderStatusEnum.boposPlanned: return "P";
                case BoProductionOrderStatusEnum.boposReleased: return "R";
                case BoProductionOrderStatusEnum.boposClosed: return "L";
                case BoProductionOrderStatusEnum.boposCancelled: return "C";
                default: return status.ToString();
            }
        }

        /// <summary>
        /// Content-Length counts UTF-8 bytes of the JSON, not characters, so "ñ" adds 2; only 200
        /// and 404 get their standard reason phrase, every other code is sent with "Error".
        /// </summary>
        private static void WriteJson(NetworkStream stream, int statusCode, object payload)
        {
            var json = new JavaScriptSerializer().Serialize(payload);
            var body = Encoding.UTF8.GetBytes(json);
            var statusText = statusCode == 200 ? "OK" : statusCode == 404 ? "Not Found" : "Error";
            var header = "HTTP/1.1 " + statusCode + " " + statusText + "\r\n" +
                         "Content-Type: application/json; charset=utf-8\r\n" +
                         "Content-Length: " + body.Length + "\r\n" +
                         "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
        }
    }

    internal sealed class AppConfig
    {
        public string ListenHost { get; set; }
        public int ListenPort { get; set; }
        public string SapServer { get; set; }
        public string LicenseServer { get; set; }
        public string CompanyDb { get; set; }
        public string SapUser { get; set; }
        public string SapPassword { get; set; }
        public string DbUser { get; set; }
        public string DbPassword { get; set; }
        public string ApiKey { get; set; }

        /// <summary>
        /// Missing or null keys take the fallbacks; going through Convert.ToString lets listenPort
        /// be either a JSON number or a string, as 3055 or "3055".
        /// </summary>
        public static AppConfig Load(string path)
        {
            var json = File.ReadAllText(path);
            var dict = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
            return new AppConfig
            {
                ListenHost = Get(dict, "listenHost", "127.0.0.1"),
                ListenPort = int.Parse(Get(dict, "listenPort", "3055")),
                SapServer = Get(dict, "sapServer", ""),
                LicenseServer = Get(dict, "licenseServer", ""),
                CompanyDb = Get(dict, "companyDb", ""),
                SapUser = Get(dict, "sapUser", ""),
                SapPassword = Get(dict, "sapPassword", ""),
                DbUser = Get(dict, "dbUser", ""),
                DbPassword = Get(dict, "dbPassword", ""),
                ApiKey = Get(dict, "apiKey", "")
            };
        }

        private static string Get(System.Collections.Generic.Dictionary<string, object> dict, string key, string fallback)
        {
            object value;
            // Only an absent or null value uses the fallback; an empty string is kept as it is.
            if (!dict.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value);
        }
    }

    /// <summary>
    /// Serialized as-is as the release response body.
    /// </summary>
    internal sealed class ReleaseResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int DocNum { get; set; }
        public int DocEntry { get; set; }
        public string PreviousOworStatus { get; set; }
        public string OworStatus { get; set; }
        /// <summary>
        /// Set to "boposReleased" only when the status read back is "R"; otherwise it repeats the
        /// raw letter.
        /// </summary>
        public string ProductionOrderStatus { get; set; }
        public bool Changed { get; set; }

        public static ReleaseResult Ok(int docNum, int docEntry, string previousStatus, string oworStatus, bool changed)
        {
            return new ReleaseResult
            {
                Success = true,
                DocNum = docNum,
                DocEntry = docEntry,
                PreviousOworStatus = previousStatus,
                OworStatus = oworStatus,
                ProductionOrderStatus = oworStatus == "R" ? "boposReleased" : oworStatus,
                Changed = changed
            };
        }

        /// <summary>
        /// Leaves OworStatus and ProductionOrderStatus null and Changed false.
        /// </summary>
        public static ReleaseResult Fail(string message, int docNum, int docEntry, string previousStatus)
        {
            return new ReleaseResult
            {
                Success = false,
                Message = message,
                DocNum = docNum,
                DocEntry = docEntry,
                PreviousOworStatus = previousStatus
            };
        }
    }

    /// <summary>
    /// Message stays null on success; CompanyDb comes from the live connection on success and from
    /// Config on failure.
    /// </summary>
    internal sealed class ConnectionTestResult
    {
        public bool Success { get; set; }
        public bool Connected { get; set; }
        public string Message { get; set; }
        public string CompanyDb { get; set; }
        public string Server { get; set; }
        public string LicenseServer { get; set; }
    }
}
