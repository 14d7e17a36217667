/*
 * An enumeration with a single named member, Server, which is set explicitly to 3.
 */
namespace System.Tasks
{
    enum AccessModifierCategory
    {
        Server = 3
    }
}
