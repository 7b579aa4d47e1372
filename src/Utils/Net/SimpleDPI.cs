using System;
using System.Net;

namespace drarotix.app.Utils.Net
{
    public class SimpleDPI
    {

        public static void Netstat()
        {
            var tcps = GetAllConnections.GetAllTcpConnections();
            var udps = GetAllConnections.GetAllUdpConnections();

            foreach (var t in tcps)
            {
                if (t.LocalAddress.Address == 0) continue;
                if (t.RemoteAddress.Address == 0) continue;
                if (t.RemoteAddress.Address == IPAddress.Loopback.Address) continue;

                var la = $"{t.LocalAddress}:{t.LocalPort}";
                var ra = $"{t.RemoteAddress}:{t.RemotePort}";
                // Negative widths left-align the columns: 7 characters for protocol, 23 per
                // endpoint and 16 for state. Longer values are not cut and push later columns
                // right.
                var row = string.Format("{0, -7}{1, -23}{2, -23}{3, -16}{4}", "TCP", la, ra, t.state, t.PID);
                Console.WriteLine(row);
            }

            foreach (var t in udps)
            {
                if (t.LocalAddress.Address == 0) continue;

                if (t.LocalAddress.Address == IPAddress.Loopback.Address) continue;

                var la = $"{t.LocalAddress}:{t.LocalPort}";
                // UDP has no remote end or state, so dashes fill both columns.
                var row = string.Format("{0, -7}{1, -23}{2, -23}{3, -16}{4}", "UDP", la, "-", "-", t.PID);
                Console.WriteLine(row);
            }
        }
    }
}
