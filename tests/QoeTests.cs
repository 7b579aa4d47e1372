using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using drarotix.app.Utils.Net;
using Xunit;

namespace drarotix.app.Tests
{
    // Stands for the update and QoE web APIs on 127.0.0.1: Reply maps a request's path and X-TOKEN to a
    // JSON reply (null answers 500), and each request is kept.
    public class FakeWebApi : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public Func<string, string, string> Reply = (path, token) => null;
        public readonly List<(string Path, string Token, string Body)> Requests = new List<(string, string, string)>();

        public FakeWebApi()
        {
            // Binding to port 0 makes the OS pick a free port. The port is read and then released
            // so that HttpListener can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
            free.Stop();
            // HttpListener accepts a prefix only when it ends with "/".
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Runs on a background thread so that the blocking GetContext loop does not keep the
            // test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string token = context.Request.Headers["X-TOKEN"];
                // Tests read Requests from their own threads, so every access locks the list.
                lock (Requests) Requests.Add((context.Request.Url.AbsolutePath, token, body));
                string json = Reply(context.Request.Url.AbsolutePath, token);
                // When Reply returns null the response is status 500 with the body "error", which
                // ApiClient has to treat as a failure.
                context.Response.StatusCode = json == null ? 500 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(json ?? "error");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void PointApiClient(string field, string path)
        {
            typeof(ApiClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Url + path);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class QoeTests : IClassFixture<FakeWebApi>
    {
        // app-1's first CIDR is malformed: QoeManager must pass over it and still match the second
        private const string ConfigReply = "{\"code\":\"200\",\"message\":\"ok\",\"data\":{\"node_id\":\"node-1\",\"endpoint_ip\":\"127.0.0.1\"," +
            "\"app_list\":[{\"application_id\":\"app-1\",\"application_name\":\"App\",\"cidr_list\":[\"10.0.0.0/33\",\"127.0.0.2/32\"]}]}}";
        private readonly FakeWebApi api;

        public QoeTests(FakeWebApi api)
        {
            this.api = api;
            api.PointApiClient("DockAPI", "/api/v1");
            api.PointApiClient("BaseURL", "/v1");
        }

        [Fact]
        public void GetAllTcpConnections_ListsAnOpenLoopbackConnection()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int serverPort = ((IPEndPoint)server.LocalEndpoint).Port;
            using (var client = new TcpClient("127.0.0.1", serverPort))
            using (server.AcceptTcpClient())
            {
                int clientPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                GetAllConnections.MIB_TCPROW_OWNER_PID row = default;
                // The default row has state 0, so a nonzero state means a row with both ports has
                // appeared. The loop retries because the table may not list a new connection at
                // once.
                VPNMgrTests.WaitFor(() => (row = GetAllConnections.GetAllTcpConnections().FirstOrDefault(r => r.LocalPort == clientPort && r.RemotePort == serverPort)).state != 0);
                Assert.Equal(IPAddress.Loopback, row.LocalAddress);
                Assert.Equal(IPAddress.Loopback, row.RemoteAddress);
                // 5 is the Established state.
                Assert.Equal(5u, row.state);
                // Both ends of the connection belong to this process, so the owning PID must be
                // our own.
                Assert.Equal((uint)Process.GetCurrentProcess().Id, row.PID);
            }
            server.Stop();
        }

        [Fact]
        public void Netstat_WritesARowForAConnectionOffLoopback()
        {
            var server = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            server.Start();
            int serverPort = ((IPEndPoint)server.LocalEndpoint).Port;
            var output = new StringWriter();
            var console = Console.Out;
            using (new TcpClient("127.0.0.2", serverPort))
            using (server.AcceptTcpClient())
            {
                Console.SetOut(output);
                try
                {
                    VPNMgrTests.WaitFor(() =>
                    {
                        SimpleDPI.Netstat();
                        // Each printed line is split into whitespace fields and must have exactly
                        // five: "TCP", local endpoint, remote endpoint (the listening server),
                        // state 5 and this process's PID.
                        return output.ToString().Split('\n').Select(l => l.Split(new[] { ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                            .Any(f => f.Length == 5 && f[0] == "TCP" && f[2] == $"127.0.0.2:{serverPort}" && f[3] == "5" && f[4] == Process.GetCurrentProcess().Id.ToString());
                    });
                }
                finally
                {
                    // Restoring in finally keeps a failed assertion from leaving later tests
                    // writing into the StringWriter.
                    Console.SetOut(console);
                }
            }
            server.Stop();
        }

        [Fact]
        public void QoeManager_ReportsTheApplicationsItReaches()
        {
            // The config path gets ConfigReply, the report path gets an empty JSON object, and any
            // other path gets 500.
            api.Reply = (path, token) => path.EndsWith("/user_qoes/config") ? ConfigReply : path.EndsWith("/user_qoes") ? "{}" : null;
            var app = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            app.Start();
            using (new TcpClient("127.0.0.2", ((IPEndPoint)app.LocalEndpoint).Port))
            {
                // The connection must already be in the table before QoeManager starts, or the
                // first report could miss it.
                VPNMgrTests.WaitFor(() => GetAllConnections.GetAllTcpConnections().Any(r => r.RemoteAddress.Equals(IPAddress.Parse("127.0.0.2")) && r.RemotePort == ((IPEndPoint)app.LocalEndpoint).Port));
                var user = new UserInfo { Session = "session-1", UserName = "alice" };
                QoeManager.Instance.Start(user, "127.0.0.1", 443, "hub");
                // Waits for the first report, then stops the manager so that no further reports
                // arrive after the assertions begin.
                VPNMgrTests.WaitFor(() => { lock (api.Requests) return api.Requests.Any(r => r.Path == "/api/v1/dock/network/user_qoes"); });
                QoeManager.Instance.Stop();
            }
            app.Stop();

            var report = api.Requests.First(r => r.Path == "/api/v1/dock/network/user_qoes");
            // The report authenticates with the user's Session as its X-TOKEN.
            Assert.Equal("session-1", report.Token);
            var data = new JavaScriptSerializer().Deserialize<QoeReportData>(report.Body);
            var application = Assert.Single(data.user_to_application_list);
            Assert.Equal("app-1", application.application_id);
            Assert.Equal("127.0.0.2", application.application_ip);
            // A connection that is simply held open on loopback is expected to report no packet
            // loss.
            Assert.Equal(0f, application.packet_loss);
            Assert.Equal("alice", data.user_to_device.username);
        }

        [Fact]
        public void UpdateQoeConfig_ReturnsNullOnAnErrorStatus()
        {
            // Only the token "valid" gets the config; any other token gets status 500, so one call
            // succeeds and the other is expected to give null.
            api.Reply = (path, token) => token == "valid" ? ConfigReply : null;
            Assert.Equal("node-1", ApiClient.UpdateQoeConfig("valid", "127.0.0.1", 443, "hub").node_id);
            Assert.Null(ApiClient.UpdateQoeConfig("expired", "127.0.0.1", 443, "hub"));
        }

        [Fact]
        public void GetVersion_ReturnsTheVersionOnlyForErrorNo200()
        {
            string errorNo = "200";
            // The lambda reads errorNo at each request, so changing it afterwards alters the next
            // reply without setting Reply again.
            api.Reply = (path, token) => path == "/v1/vpn/checkversion"
                ? "{\"error_no\":" + errorNo + ",\"error_message\":\"\",\"data\":{\"version\":\"3.1.0\",\"download_link\":\"http://127.0.0.1/setup.exe\"}}"
                : null;
            Assert.Equal("3.1.0", ApiClient.GetVersion().version);
            errorNo = "500";
            Assert.Null(ApiClient.GetVersion());
        }
    }
}
