/*
 * Wraps the Rebex IMAP client with static helpers: ConnectToIMAP connects and logs in,
 * SelectIMAPFolder makes a folder current, GetListOfMessages searches the folder after selecting
 * it, and Reconnect drops the connection and rebuilds it. Failures come back as null or false, and
 * the exception message is returned through errorDetails wherever a method takes that parameter.
 */
using System;
using Rebex.Net;
using Utils;

namespace CaldaZa
{
  public class CIMAP
  {
    public static Rebex.Net.Imap ConnectToIMAP(IMAPServer srv, string sLogFilePath, ref string errorDetails)
    {
      Rebex.Net.Imap imapClient = null;
      try
      {
        imapClient = new Rebex.Net.Imap();

        int port = srv.port;
        // A negative port means use the default: with implicit SSL, -1 becomes 993, otherwise 143.
        if ( port < 0 )
          port = srv.ssl == Rebex.Net.SslMode.Implicit ? 993 : 143;

        imapClient.Connect(srv.sImapSrv, port, srv.ssl);

        // Any authentication value other than these two leaves the connection open without logging
        // in.
        switch (srv.authentication)
        {
          case ImapAuthentication.ClearText:
            imapClient.Login(srv.sUserName, srv.sPassword);
            break;
          case ImapAuthentication.OAuth20:
            imapClient.Login(srv.sUserName, srv.m_sAccessToken, ImapAuthentication.OAuth20);
            break;
        }

        return imapClient;
      }
      catch (Exception ex)
      {
        errorDetails = ex.Message;
        // Disconnect errors are ignored so that the client is still disposed, and the method then
        // returns null.
        try
        {
          if (imapClient != null)
            imapClient.Disconnect();
        }
        catch { }

        if (imapClient != null)
          imapClient.Dispose();
      }
      return null;
    }

    public static bool SelectIMAPFolder(Rebex.Net.Imap imapClient, string sImapFolder)
    {
      if (imapClient == null || sImapFolder == null)
       return false;
      
      // The comparison ignores case, so if "inbox" is already current the folder is not selected
      // again.
      if (imapClient.CurrentFolder != null && string.Compare(sImapFolder, imapClient.CurrentFolder.Name, true) == 0)
        return true;

      imapClient.SelectFolder(sImapFolder);

      if (imapClient.CurrentFolder == null)
        return false;

      // The selected folder's name is checked again, so a server that reports a different name
      // makes the call return false.
      return string.Compare(sImapFolder, imapClient.CurrentFolder.Name, true) == 0;
    }

    public static Rebex.Net.ImapMessageCollection GetListOfMessages(bool fast, Rebex.Net.Imap imapClient, CMessagesSearchData  msgSearch, string sImapStartFolder, out string errorDetails)
    {
      errorDetails = null;
      
      if (!SelectIMAPFolder(imapClient, sImapStartFolder))
        return null;

      try
      {
        // The fast form asks only for the Fast fields; the other form also asks for the envelope,
        // such as sender and subject.
        return imapClient.Search(
          fast ? 
            (
              ImapListFields.Fast
            ) 
          :
            (
              ImapListFields.Fast |
              ImapListFields.Envelope
            ),
          msgSearch.parameters);
      }
      catch (Exception ex)
      {
        errorDetails = ex.Message;
      }
      return null;
    }
    /// <summary>
    /// Errors from Disconnect are swallowed. The new client, or null if the connection fails, is
    /// written back through ref, and the result is true only if the folder in srv can be selected.
    /// </summary>
    public static bool Reconnect(ref Rebex.Net.Imap imapClient, IMAPServer srv, string sLogFilePath)
    {
      try
      {
        imapClient.Disconnect();
      }
      catch { }
      
      string errorDetails = "";
      imapClient = ConnectToIMAP(srv, sLogFilePath, ref errorDetails);

      return SelectIMAPFolder(imapClient, srv.sImapFolder);
    }
  }
}
