/*
 * Enumerates edition kinds; Unknown is -1, outside the numbered values.
 */
namespace TorlaRia
{
    internal enum FMEdition
    {
        Free = 0,
        Trial = 1,
        Desktop = 2,
        Server = 3,
        Unknown = -1,
    }
}
