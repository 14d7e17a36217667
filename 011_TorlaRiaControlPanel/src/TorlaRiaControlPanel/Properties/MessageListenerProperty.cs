/*
 * Abstract base whose subclasses take a configuration string through SetConfig and return a bool.
 */
namespace TorlaRiaControlPanel.Properties
{
    public abstract class MessageListenerProperty
    {
        public abstract bool SetConfig(string v);
    }
}
