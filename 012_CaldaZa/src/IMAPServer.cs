/*
 * Plain data holder for IMAP connection settings: host, folder, credentials, access token, port
 * and Rebex SslMode.
 */
namespace CaldaZa
{
    using Rebex.Net;

    public class IMAPServer
    {
        public string sUserName;
        public string sPassword;
        public string sImapSrv;
        public string sImapFolder;
        public int port = -1;
        public SslMode ssl;
        public int authentication = 4;
        public string m_sAccessToken;
    }
}
