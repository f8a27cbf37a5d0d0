/*
 * Enums naming a wait's outcome and a link's transport kind.
 */
namespace Connectivity
{
    public enum WaitResult
    {
        Signaled = 0,
        Timeout,
        Canceled
    }

    public enum ConnectionType
    {
        Serial = 0,
        Network
    }
}
