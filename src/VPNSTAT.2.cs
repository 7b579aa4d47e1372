namespace drarotix.app
{
    public enum VPNSTAT
    {
        Disconnected,
        Connected,
        Connecting
    }
}
