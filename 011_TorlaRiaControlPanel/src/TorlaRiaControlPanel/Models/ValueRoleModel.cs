namespace TorlaRiaControlPanel.Models
{
    internal class ValueRoleModel : ExpressionWrapper
    {
        /// <summary>
        /// Always reports success for any item, overriding the base check.
        /// </summary>
        public override bool AwakeAuthentication(string item)
        {
            return true;
        }
    }
}
