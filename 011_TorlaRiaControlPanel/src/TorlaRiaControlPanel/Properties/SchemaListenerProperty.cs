/*
 * Listener property whose SetConfig accepts any string and always returns true.
 */
namespace TorlaRiaControlPanel.Properties
{
    internal class SchemaListenerProperty : MessageListenerProperty
    {
        public override bool SetConfig(string v)
        {
            return true;
        }
    }
}
