// Stand-in for the SoftEtherApi library (no registry serves it): the connection to the VPN client service.
// Each call is one request line and one reply line, both a JSON array of strings.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace SoftEtherApi
{
    public class CorClient : IDisposable
    {
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly TcpClient client;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>Connects to the service on 127.0.0.1:port; throws SocketException when nothing listens there.</summary>
        public CorClient(int port)
        {
            client = new TcpClient("127.0.0.1", port);
            reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        }

        internal string[] Call(params string[] request)
        {
            writer.WriteLine(serializer.Serialize(request));
            return serializer.Deserialize<string[]>(reader.ReadLine());
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
