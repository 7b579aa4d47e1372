/*
 * Unknow, the first member, is the zero default.
 */
namespace drarotix.app
{
    public enum VPNConnectionStatus
    {
        Unknow,
        Connecting,
        Connected,
        Disconnected
    }
}
