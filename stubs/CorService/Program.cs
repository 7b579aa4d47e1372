// Stand-in for the VPN client service that the app drives through SoftEtherApi. The real service owns
// the VPN adapter and is not rebuilt: this one keeps one account, the last rules and whether routes are
// added, and its "session" is a plain TCP connection to the registered host:port, counted both ways.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CorService
{
    public class Server
    {
        private static readonly string[] OK = { "OK" };
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly TcpListener listener;
        private readonly object sync = new object();
        private string host, hub, user;
        private int port;
        private TcpClient session;
        private long sent, recv;

        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string Rules { get; private set; }
        public bool RoutesAdded { get; private set; }
        public bool Connected
        {
            get { lock (sync) return session != null; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var request = serializer.Deserialize<string[]>(line);
                        Console.WriteLine(request[0]);
                        writer.WriteLine(serializer.Serialize(Handle(request)));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private string[] Handle(string[] request)
        {
            lock (sync)
            {
                switch (request[0])
                {
                    case "GetAccount":
                        return host == null ? new[] { "NONE" } : OK;
                    case "GetAccountStatus":
                        return host == null ? new[] { "NONE" } : new[] { "OK", (session != null).ToString(), sent.ToString(), recv.ToString() };
                    case "Register":
                        host = request[1];
                        port = int.Parse(request[2]);
                        hub = request[3];
                        user = request[4];
                        return OK;
                    case "CorSetRule":
                        Rules = request[1];
                        return OK;
                    case "AddRouters":
                        RoutesAdded = true;
                        return OK;
                    case "FlushRouters":
                        RoutesAdded = false;
                        return OK;
                    case "Connect":
                        return Connect();
                    case "DisConnect":
                        session?.Close();
                        session = null;
                        return OK;
                    default:
                        return new[] { "ERR", "unknown request " + request[0] };
                }
            }
        }

        private string[] Connect()
        {
            if (host == null) return new[] { "ERR", "no account" };
            session?.Close();
            session = null;
            TcpClient connection;
            try
            {
                connection = new TcpClient(host, port);
            }
            catch (SocketException e)
            {
                return new[] { "ERR", e.Message };
            }
            var login = Encoding.UTF8.GetBytes(user + "@" + hub + "\n");
            connection.GetStream().Write(login, 0, login.Length);
            session = connection;
            sent = login.Length;
            recv = 0;
            new Thread(() => Receive(connection)) { IsBackground = true }.Start();
            return OK;
        }

        // Counts what the VPN server sends until it closes the connection, which ends the session.
        private void Receive(TcpClient connection)
        {
            var buffer = new byte[4096];
            try
            {
                int n;
                while ((n = connection.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (sync) if (session == connection) recv += n;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            lock (sync) if (session == connection) session = null;
            connection.Close();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 19931;
            new Server(port).Start();
            Console.WriteLine("VPN client service stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
