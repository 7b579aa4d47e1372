// Stand-in for the SoftEtherApi library (no registry serves it): the models the app reads.
namespace SoftEtherApi.SoftEtherModel
{
    public class Account
    {
    }

    public class AccountConnectionStatus
    {
        public bool Connected { get; set; }
        public ulong TotalSendSize { get; set; }
        public ulong TotalRecvSize { get; set; }
    }
}
