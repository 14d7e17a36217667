using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Rebex.Mail;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Prepares a mail message for conversion through MHT: its inline images become part of the HTML body,
    /// and its header is given as an HTML table.
    /// </summary>
    public static class OutlookMessageComposer
    {
        /// <summary>
        /// Puts each linked resource that the HTML body refers to by "cid:" into the body as a data URI,
        /// so that the body shows its images wherever it is saved.
        /// </summary>
        public static void ConvertEmailToEmailWithResources(MailMessage msg, string logFilepath)
        {
            string html = msg.BodyHtml;
            foreach (LinkedResource res in msg.Resources)
            {
                string cid = res.ContentId?.Trim('<', '>');
                if (string.IsNullOrEmpty(cid) || html.IndexOf("cid:" + cid, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                string tmp = Path.GetTempFileName();
                try
                {
                    res.Save(tmp);
                    string uri = "data:" + res.MediaType + ";base64," + Convert.ToBase64String(File.ReadAllBytes(tmp));
                    html = html.Replace("cid:" + cid, uri);
                }
                catch (Exception e)
                {
                    Logging.ErrorMsgToLog(logFilepath, "Inline image " + cid + " is not embedded: " + e.Message);
                }
                finally
                {
                    File.Delete(tmp);
                }
            }
            if (html != msg.BodyHtml)
                msg.BodyHtml = html;
        }

        /// <summary>
        /// The message header (From, Sent, To, Cc, Bcc, Subject, Attachments) as an HTML table in the
        /// MSG.HeaderFontName font, with the date in MSG.DateCulture.
        /// </summary>
        public static RC ReadMessageHeader2HTML(MailMessage msg, ref string sHeaderHtml, ITaskProc.CLoadingSettings loadingSettings, string logFilepath)
        {
            try
            {
                var sb = new StringBuilder();
                string font = (string)loadingSettings.GetValue("MSG.HeaderFontName");
                sb.Append("<table style=\"font-family:'" + WebUtility.HtmlEncode(font) + "'\">");
                void Row(string name, string value)
                {
                    if (!string.IsNullOrEmpty(value))
                        sb.Append("<tr><td><b>" + name + ":</b></td><td>" + WebUtility.HtmlEncode(value) + "</td></tr>");
                }
                string culture = (string)loadingSettings.GetValue("MSG.DateCulture");
                CultureInfo ci = culture.IsNullOrEmpty() ? CultureInfo.CurrentCulture : new CultureInfo(culture);
                Row("From", string.Join("; ", msg.From));
                if (msg.Date != null)
                    Row("Sent", msg.Date.LocalTime.ToString("g", ci));
                Row("To", string.Join("; ", msg.To));
                Row("Cc", string.Join("; ", msg.CC));
                Row("Bcc", string.Join("; ", msg.Bcc));
                Row("Subject", msg.Subject);
                var names = new string[msg.Attachments.Count];
                for (int i = 0; i < names.Length; i++)
                    names[i] = msg.Attachments[i].DisplayName;
                Row("Attachments", string.Join("; ", names));
                sb.Append("</table>");
                sHeaderHtml = sb.ToString();
                return RC.Ok;
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(logFilepath, "Message header is not read: " + e.Message);
                return RC.OpenDocError;
            }
        }
    }
}
