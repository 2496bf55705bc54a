/*
 * The connection states reported by the CCLink client and passed on by the accessor.
 */
namespace Garretor.Comms.Accessors
{
    public enum CCLinkClientStatus
    {
        Closed,
        Connecting,
        Connected,
        ConnectFailed,
    }
}
