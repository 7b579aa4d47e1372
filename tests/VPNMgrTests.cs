/*
 * Tests VPNMgr against an in-process service that listens on port 19931, using throwaway loopback
 * listeners as VPN servers whose accepted sockets let a test send bytes or drop the session.
 * WaitFor polls any condition and is shared with QoeTests. VpnServiceFixture starts the service
 * once for the whole class and unloads VPNMgr after the last test. A separate test toggles the
 * registry value that DepChecker reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using CorService;
using Microsoft.Win32;
using Xunit;

namespace drarotix.app.Tests
{
    public class VpnServiceFixture : IDisposable
    {
        /// <summary>
        /// 19931 is the port on which VPNMgr is expected to reach the service, so the fixture must
        /// use this number.
        /// </summary>
        public readonly Server Service = new Server(19931);

        public VpnServiceFixture()
        {
            Service.Start();
        }

        public void Dispose()
        {
            // Runs once, after every test in the class has finished.
            VPNMgr.Unload();
        }
    }

    // VPNMgr is a singleton on the service's fixed port that ignores a repeat of a command within 1 s:
    // the tests share one service and run one after another, each waiting out that second first.
    public class VPNMgrTests : IClassFixture<VpnServiceFixture>
    {
        private readonly Server service;
        private readonly VPNMgr mgr = VPNMgr.Instance;

        public VPNMgrTests(VpnServiceFixture fixture)
        {
            service = fixture.Service;
            Thread.Sleep(1100);
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails the test after 30 s, so a condition that never becomes
            // true fails with "timed out" instead of hanging.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
                Thread.Sleep(100);
            }
        }

        private TcpClient Connect(TcpListener vpnServer)
        {
            // Registers the listener's own port, so the service's Connect opens its session to
            // this test's listener.
            mgr.Register("127.0.0.1", (uint)((IPEndPoint)vpnServer.LocalEndpoint).Port, "hub", "user", "secret");
            mgr.Connect();
            // The service connects from another thread, so the test waits until a connection is
            // pending before accepting it.
            WaitFor(vpnServer.Pending);
            var peer = vpnServer.AcceptTcpClient();
            WaitFor(() => mgr.Status == VPNConnectionStatus.Connected);
            // The accepted socket is the server side of the session: closing it makes the service
            // see end of stream and drop the session.
            return peer;
        }

        private static TcpListener StartVpnServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        [Fact]
        public void RegisterAndConnect_ReportsConnectedWithReceivedBytes()
        {
            var vpnServer = StartVpnServer();
            bool raised = false;
            mgr.OnConnected = (o, s) => raised = true;
            using (var peer = Connect(vpnServer))
            {
                // The service counts these 1000 bytes as received, and the wait then expects
                // VPNMgr's Stat.Recv to reach exactly 1000.
                peer.GetStream().Write(new byte[1000], 0, 1000);
                WaitFor(() => mgr.Stat.Recv == 1000);
                Assert.True(raised);
                mgr.Disconnect();
            }
            // VPNMgr is a shared singleton, so handlers are cleared to keep them from firing in
            // later tests.
            mgr.OnConnected = null;
            vpnServer.Stop();
        }

        [Fact]
        public void Disconnect_ReportsDisconnected()
        {
            var vpnServer = StartVpnServer();
            using (Connect(vpnServer))
            {
                bool raised = false;
                mgr.OnDisconnected = (o, s) => raised = true;
                mgr.Disconnect();
                WaitFor(() => mgr.Status == VPNConnectionStatus.Disconnected && raised);
                // DisConnect cleared the service's session, so its Connected property is false.
                Assert.False(service.Connected);
                mgr.OnDisconnected = null;
            }
            vpnServer.Stop();
        }

        [Fact]
        public void DroppedSession_IsConnectedAgainOnlyWithReconnect()
        {
            var vpnServer = StartVpnServer();
            // Routes are flushed first, so seeing RoutesAdded become true later shows that the
            // reconnect added them again.
            mgr.FlushRouters();
            mgr.Reconnect = true;
            // Closing the peer ends the first session. With Reconnect set, VPNMgr is expected to
            // connect again, and that shows up as a second pending connection.
            Connect(vpnServer).Close();
            WaitFor(vpnServer.Pending);
            using (vpnServer.AcceptTcpClient())
            {
                WaitFor(() => mgr.Status == VPNConnectionStatus.Connected && service.RoutesAdded);

                // Cleared before the using block ends, so when the second session drops, no
                // further connection is expected.
                mgr.Reconnect = false;
            }
            WaitFor(() => mgr.Status == VPNConnectionStatus.Disconnected);
            // Waits 5 s and then checks that no new connection arrived and the status stayed
            // Disconnected.
            Thread.Sleep(5000);
            Assert.False(vpnServer.Pending());
            Assert.Equal(VPNConnectionStatus.Disconnected, mgr.Status);
            vpnServer.Stop();
        }

        [Fact]
        public void SetRulesAndRoutes_ReachTheService_ARepeatWithinASecondIsIgnored()
        {
            const string rules = "{\"action\":\"setrules\",\"rules\":{\"version\":\"1\",\"rules\":[]}}";
            mgr.SetRules(rules);
            // A different SetRules sent within a second of the first is expected to be dropped, so
            // the service keeps the first rules.
            mgr.SetRules("{}");
            WaitFor(() => service.Rules == rules);
            // AddRouters and FlushRouters are different commands, so each one reaches the service
            // even though they follow quickly.
            mgr.AddRouters();
            WaitFor(() => service.RoutesAdded);
            mgr.FlushRouters();
            WaitFor(() => !service.RoutesAdded);
            Assert.Equal(rules, service.Rules);
        }

        [Fact]
        public void CommandsQueuedFromSeveralThreads_AllReachTheService()
        {
            var output = new StringWriter();
            // TextWriter.Synchronized locks on the wrapper itself, so the lock on writer in the
            // wait keeps service threads from writing while the output is read.
            var writer = TextWriter.Synchronized(output);
            var console = Console.Out;
            Console.SetOut(writer);
            try
            {
                var start = new ManualResetEventSlim();
                // Eight threads each queue 200 AddRouters after one shared start signal, so all
                // 1600 commands contend for the queue at the same moment.
                var threads = Enumerable.Range(0, 8).Select(i => new Thread(() => { start.Wait(); for (int n = 0; n < 200; n++) mgr.AddRouters(); })).ToList();
                threads.ForEach(t => t.Start());
                start.Set();
                threads.ForEach(t => t.Join());
                // The service prints each command name on its own line, so the test counts lines
                // that start with AddRouters.
                WaitFor(() => { lock (writer) return Regex.Matches(output.ToString(), "^AddRouters", RegexOptions.Multiline).Count == 1600; });
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void RefusingVpnServer_DoesNotConnect()
        {
            var vpnServer = StartVpnServer();
            int port = ((IPEndPoint)vpnServer.LocalEndpoint).Port;
            // Stopping the listener leaves the port with nothing listening, so the service's
            // connect attempt fails and no session is created.
            vpnServer.Stop();
            mgr.Register("127.0.0.1", (uint)port, "hub", "user", "secret");
            mgr.Connect();
            Thread.Sleep(3000);
            Assert.False(service.Connected);
            Assert.NotEqual(VPNConnectionStatus.Connected, mgr.Status);
        }
    }

    public class DepCheckerTests
    {
        [Fact]
        public void NeedInstallVcRedist_FollowsTheRegisteredRuntime()
        {
            // Follows the same x64/x86 choice as DepChecker, so the key written here is the one it
            // reads.
            string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // Writing under HKLM needs administrator rights.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch))
            {
                key.SetValue("Installed", 1);
                Assert.False(DepChecker.NeedInstallVcRedist());
                // With the value deleted, GetValue gives null, which counts as not installed.
                key.DeleteValue("Installed");
                Assert.True(DepChecker.NeedInstallVcRedist());
            }
        }
    }
}
