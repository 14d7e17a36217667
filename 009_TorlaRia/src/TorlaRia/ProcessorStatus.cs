/*
 * Lists processor states; Closed is zero, so it is the default.
 */
namespace TorlaRia
{
    internal enum ProcessorStatus
    {
        Closed = 0,
        Running,
        Closing,
        Connecting,
    }
}
