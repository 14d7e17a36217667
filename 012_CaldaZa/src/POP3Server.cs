/*
 * Plain data holder for POP3 connection settings: host name, credentials, access token, port and
 * Rebex SslMode.
 */
using Rebex.Net;
using SslMode = Rebex.Net.SslMode;

namespace CaldaZa
{
    public class POP3Server
    {
        public string sUserName;
        public string sPassword;
        public string sHostName;
        public int port = -1;
        public SslMode ssl;
        public int authentication = 4;
        public string m_sAccessToken;
    }
}
