/*
 * Internal enum with one member, Server, explicitly set to 3.
 */
namespace TorlaRiaControlPanel.Maps
{
    enum InterceptorRecordMap
    {
        Server = 3,
    }
}
