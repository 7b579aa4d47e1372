// Stand-in for the SoftEtherApi library (no registry serves it): the VPN client service on this machine.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SoftEtherApi
{
    public static class Service
    {
        private const int Port = 19931;

        /// <summary>Whether the VPN client service answers on this machine.</summary>
        public static bool Installed()
        {
            try
            {
                using (new CorClient(Port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>A stable id of this machine: the MD5 of its name, in hex.</summary>
        public static string GetSystemID()
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "");
            }
        }

        /// <summary>Starts the program; with wait, returns when it has ended.</summary>
        public static void Execute(string path, string args, bool wait)
        {
            using (var process = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false }))
            {
                if (wait) process.WaitForExit();
            }
        }
    }
}
