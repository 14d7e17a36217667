/*
 * Opens a Rebex POP3 session to the given server and logs in, using either a user name and
 * password or an XOAuth2 access token. On success it returns the connected client. On failure it
 * logs the exception, copies its message to errorDetails, closes and disposes the client, and
 * returns null.
 */
using Rebex.Net;
using System;
using Utils;

namespace CaldaZa
{
    public class CPOP3
    {
        // POP3 connection.
        //
        public static Pop3 ConnectToPOP3(POP3Server srv, string sLogFilePath, ref string errorDetails)
        {
            errorDetails = null;

			Pop3 pop3 = new Pop3();

            // Connect.
            //
            try
            {
                int port = srv.port;
                // A negative port lets the library pick its default port for the chosen SSL mode.
                if (port < 0)
                {
                    pop3.Connect(srv.sHostName, srv.ssl);
                }
                else
                {
                   
                    pop3.Connect(srv.sHostName, port, srv.ssl);
                }
				// Authentication values other than Plain and XOAuth2 skip login, so the client
				// comes back connected but not logged in.
				switch ((Pop3Authentication)srv.authentication)
				{
					case Pop3Authentication.Plain:
					{
						pop3.Login(srv.sUserName, srv.sPassword);
						break;
					}
					case Pop3Authentication.XOAuth2:
					{
						pop3.Login(srv.sUserName, srv.m_sAccessToken, Pop3Authentication.XOAuth2);
						break;
					}
				}
				return pop3;
			}
			catch (Exception e)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "POP3::ConnectToPOP3() faited! Exception message: " + e.Message);
				errorDetails = e.Message;

                // Disconnect from server.
                //
                try
                {
                    pop3.Disconnect();
                }
                catch (Exception ) { }

                pop3.Dispose();
			}

            return null;
        }        
    }
}
