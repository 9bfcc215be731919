// Stand-in for the license server that Licensing/LicenseClient calls: it listens on this machine and
// refuses every request. Every path under /wp-json/lmfwc/v2/licenses/ (validate, details, activate and
// deactivate, whatever the key holds) answers HTTP 200 with "success": false, so the client's own
// refusal paths run; any other path is 404. It never grants a license.
// Run it alone with: mono LicenseServer.exe [http://127.0.0.1:port/]
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace TorsaNix.Stubs
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private const string LicensesPath = "/wp-json/lmfwc/v2/licenses/";

        private readonly HttpListener _listener = new HttpListener();

        public LicenseServerStandIn(string baseUrl)
        {
            _listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                var response = context.Response;
                bool known = context.Request.Url.AbsolutePath.StartsWith(LicensesPath, StringComparison.Ordinal);
                response.StatusCode = known ? 200 : 404;
                response.ContentType = "application/json";
                byte[] body = Encoding.UTF8.GetBytes(known
                    ? "{\"success\": false, \"message\": \"Refused by the license server stand-in.\"}"
                    : "{\"success\": false, \"message\": \"Unknown path.\"}");
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0]
                : Environment.GetEnvironmentVariable("TORSANIX_LICENSE_URL") ?? "http://127.0.0.1:8731/";
            using (new LicenseServerStandIn(url))
            {
                Console.WriteLine("License server stand-in refusing every request at " + url + " (Enter stops it).");
                Console.ReadLine();
            }
        }
    }
}
