// Stand-in for the SoftEtherApi library (no registry serves it): the VPN client service's commands.
using SoftEtherApi.SoftEtherModel;

namespace SoftEtherApi.Api
{
    public class SoftEtherClientAPI
    {
        private readonly CorClient client;

        public SoftEtherClientAPI(CorClient client)
        {
            this.client = client;
        }

        /// <summary>The registered account, or null until one is registered.</summary>
        public Account GetAccount()
        {
            return Ok(client.Call("GetAccount")) ? new Account() : null;
        }

        /// <summary>The account's session, or null when there is no account.</summary>
        public AccountConnectionStatus GetAccountStatus()
        {
            var reply = client.Call("GetAccountStatus");
            if (!Ok(reply)) return null;
            return new AccountConnectionStatus
            {
                Connected = bool.Parse(reply[1]),
                TotalSendSize = ulong.Parse(reply[2]),
                TotalRecvSize = ulong.Parse(reply[3]),
            };
        }

        public bool Register(string host, uint port, string hub, string user, string password)
        {
            return Ok(client.Call("Register", host, port.ToString(), hub, user, password));
        }

        public bool CorSetRule(string rules)
        {
            return Ok(client.Call("CorSetRule", rules));
        }

        public bool Connect()
        {
            return Ok(client.Call("Connect"));
        }

        public bool DisConnect()
        {
            return Ok(client.Call("DisConnect"));
        }

        public bool AddRouters()
        {
            return Ok(client.Call("AddRouters"));
        }

        public bool FlushRouters()
        {
            return Ok(client.Call("FlushRouters"));
        }

        private static bool Ok(string[] reply)
        {
            return reply[0] == "OK";
        }
    }
}
