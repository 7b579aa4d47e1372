/*
 * Connection states for display; Disconnected is 0, so it is also the default value.
 */
namespace drarotix.app
{
    public enum VPNViewStatus
    {
        Disconnected,
        Connected,
        Connecting
    }
}
