// Replaces Rebex's licensing entry point (written from the engine's callers, not from the maker's code).
// Hands on to nothing: the served packages behind this replacement need no key, so the key the callers
// set is only kept.
namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}
