/*
 * Gives every helper a name, a folder and a log file, plus logging methods that append one
 * XML-like record per line to that file. Each level method wraps its message in an R element whose
 * A attribute marks the level and whose T attribute carries an encoded timestamp. The entry and
 * exception loggers read the caller's method name from the stack. InitHelperNG must run first, or
 * the null log path makes every write a no-op.
 */
using System;
using Utils;

namespace CaldaZa
{
  public abstract class HelperNGBase : IDisposable
  {
    protected string m_helperFolder;
    protected string m_logFilepath;
    protected string m_helperName;

    public abstract void Dispose();

    public void InitHelperNG(string helperName, string helperFolder, string logFilepath)
    {
      this.m_helperName = helperName;
      this.m_helperFolder = helperFolder;
      this.m_logFilepath = logFilepath;
    }

    internal void LogException(Exception e, string methodParams = null)
    {
      try
      {
        // Skipping one frame and taking frame 0 gives the method that called LogException, so the
        // record names the failing method.
        var frame = new System.Diagnostics.StackTrace(1, true).GetFrame(0);
        this.ErrorLog(this.m_helperName + "." + frame.GetMethod().Name + "(" + methodParams + ") throws an exception: " + e.ToString());
      }
      catch (Exception ex)
      {
        // If the stack can't be read, the record still carries the helper name and the exception
        // text.
        this.ErrorLog(this.m_helperName + " throws an exception: " + e.ToString());
      }
    }

    protected void LogMethodEntry()
    {
      try
      {
        var frame = new System.Diagnostics.StackTrace(1, true).GetFrame(0);
        this.InfoLog(this.m_helperName + "." + frame.GetMethod().Name + "()");
      }
      catch (Exception ex)
      {
        this.InfoLog(this.m_helperName + ".XXX");
      }
    }

    protected void LogMethodEntry(string param1)
    {
      try
      {
        var frame = new System.Diagnostics.StackTrace(1, true).GetFrame(0);
        this.InfoLog(this.m_helperName + "." + frame.GetMethod().Name + "(" + param1 + ")");
      }
      catch (Exception ex)
      {
        this.InfoLog(this.m_helperName + ".XXX");
      }
    }

    protected void LogMethodEntryNL()
    {
      try
      {
        var frame = new System.Diagnostics.StackTrace(1, true).GetFrame(0);
        // The leading newline sets this entry apart from the previous record in the log.
        this.InfoLog(string.Format("{0}{1}.{2}()", '\n', (object)this.m_helperName, (object)frame.GetMethod().Name));
      }
      catch (Exception ex)
      {
        this.InfoLog(string.Format("{0}{1}.XXX", '\n', (object)this.m_helperName));
      }
    }

    private void Log(string msg)
    {
      // An empty message or an unset log path silently drops the record. The directory is created
      // before each write, and any write failure is ignored.
      if (msg.IsNullOrEmpty() || this.m_logFilepath.IsNullOrEmpty())
        return;
      LongPath.GetDirectoryName(this.m_logFilepath).CreateFolder();
      try
      {
        using (var sw = new System.IO.StreamWriter(this.m_logFilepath, true, System.Text.Encoding.UTF8))
        {
          sw.WriteLine(msg);
          sw.Flush();
        }
      }
      catch
      {
      }
    }

    public void InfoLog(string msg)
    {
      // The level letters are i, e, w, r and d for info, error, warning, trace and debug. The
      // message text is escaped for XML, and T holds DateTime.Now.ToBinary encoded with the Utils
      // URL-safe Base64 helper.
      this.Log("<R T=\"" + Base64.ToBase64StringUrlSafe(DateTime.Now.ToBinary()) + "\" A=\"i\">" + msg.ToSafeXmlElementString() + "</R>");
    }

    public void ErrorLog(string msg)
    {
      this.Log("<R T=\"" + Base64.ToBase64StringUrlSafe(DateTime.Now.ToBinary()) + "\" A=\"e\">" + msg.ToSafeXmlElementString() + "</R>");
    }

    public void WarningLog(string msg)
    {
      this.Log("<R T=\"" + Base64.ToBase64StringUrlSafe(DateTime.Now.ToBinary()) + "\" A=\"w\">" + msg.ToSafeXmlElementString() + "</R>");
    }

    public void TraceLog(string msg)
    {
      this.Log("<R T=\"" + Base64.ToBase64StringUrlSafe(DateTime.Now.ToBinary()) + "\" A=\"r\">" + msg.ToSafeXmlElementString() + "</R>");
    }

    public void DebugLog(string msg)
    {
      this.Log("<R T=\"" + Base64.ToBase64StringUrlSafe(DateTime.Now.ToBinary()) + "\" A=\"d\">" + msg.ToSafeXmlElementString() + "</R>");
    }
  }
}
