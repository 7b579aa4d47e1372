/*
 * Plain holder for four unsigned 64-bit traffic counters, with no behaviour of its own.
 */
namespace drarotix.app
{
    public class VPNStat
    {
        public ulong Upload { get; set; }
        public ulong Download { get; set; }
        public ulong Sent { get; set; }
        public ulong Recv { get; set; }
    }
}
