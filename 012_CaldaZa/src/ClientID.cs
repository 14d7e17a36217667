namespace CaldaZa
{
    /// <summary>
    /// Placeholder OAuth settings; each string must be replaced before any token request can
    /// succeed.
    /// </summary>
    public class ClientID
    {
        public string ClientId = "change to your AppId"; // This value is unique identifier for the management console
        public string ClientSecretValue = "change to your secret value"; // Secret
        public string TenantId = "change to your TenantId"; // This is the name of your O365 tenant
        /// <summary>
        /// The .default scope asks for every permission already granted to the app.
        /// </summary>
        public readonly string[] Scopes = new string[] { "https://outlook.office365.com/.default" }; // This is the Resource-app for which the OAuth request is meant for, and asks the AD for the app to have permissions to all scopes.
        public string emailAddress = "someone@example.org"; // This is the user for which the examples will run on
    }
}
