// Stand-in for the NetFilter driver API (nfapinet.dll), which no package registry serves. The
// driver is a device that does not exist here, so unregistering does nothing.
namespace nfapinet
{
    public static class NFAPI
    {
        public static void nf_unRegisterDriver(string driverName)
        {
        }
    }
}
