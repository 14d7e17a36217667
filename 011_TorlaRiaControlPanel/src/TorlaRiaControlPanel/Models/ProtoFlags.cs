namespace TorlaRiaControlPanel.Models
{
    /// <summary>
    /// Result of the serial checks of ExpressionWrapper.
    /// </summary>
    public enum ProtoFlags
    {
    }
}
