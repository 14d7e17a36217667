/*
 * Finds, lists and sets the Windows default printer through two interchangeable back ends. The
 * abstract base implements setting the default. It skips the change if the printer is already the
 * default, then tries the WScript.Network object and the winspool call. Last, it rereads the
 * default with a forced lookup to confirm the change. One subclass uses System.Drawing printer
 * settings and the other uses System.Printing queues. Each caches its default name and printer
 * list in fields until a caller passes true to refresh.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
namespace CaldaZa
{
  internal abstract class CIntalledPrinters
  {
    
    public abstract string GetDefaultPrinterName(bool bStartNewSession);

    public abstract List<string> GetInstalledPrinters(bool bStartNewSession);

    [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterA")]
    private static extern bool winspool_SetDefaultPrinter(string pszPrinter);

    /// <summary>
    /// Returns false for empty input or when winspool reports failure. Every step swallows its
    /// exceptions, so a failed lookup leaves the name null and the code goes on to set the printer.
    /// </summary>
    public bool SetDefaultPrinter(string sPrinter)
    {
      if (string.IsNullOrEmpty(sPrinter))
        return false;

      string sDefaultPrinter = null;

      try
      {
        sDefaultPrinter = GetDefaultPrinterName(false);
      }
      catch (Exception)
      {

      }

      // The compare ignores case, so "Office" matches "OFFICE". A null current default never
      // matches, so the printer is still set.
      if (string.Compare(sDefaultPrinter, sPrinter, true) == 0)
        return true;

      try
      {
        Type WshNetwork_Type = Type.GetTypeFromProgID("WScript.Network", true);
        dynamic WshNetwork = Activator.CreateInstance(WshNetwork_Type);
        if (WshNetwork != null)
          WshNetwork.SetDefaultPrinter(sPrinter);
      }
      catch (Exception)
      {

      }
      // The WScript.Network result is never checked, so only this winspool return value decides
      // whether to go on.
      bool bRetSDP = false;

      try
      {
        bRetSDP = winspool_SetDefaultPrinter(sPrinter);
      }
      catch (Exception)
      {

      }

      if (!bRetSDP)
        return false;

      try
      {
        // Passing true makes the subclass skip its cached name, which would otherwise still hold
        // the old default and fail the check.
        sDefaultPrinter = GetDefaultPrinterName(true);
      }
      catch (Exception)
      {
      }

      return (string.Compare(sDefaultPrinter, sPrinter, true) == 0);
    }
  }

  internal class CIntalledPrinters_PD : CIntalledPrinters
  {
    // +++ PrinteDocument
    private string m_sDefaultPrinter = null;
    public override string GetDefaultPrinterName(bool bStartNewSession)
    {
      // The non-short-circuit | evaluates both sides, and the lookup runs when the cache is empty
      // or a refresh is asked for. Clearing the field first means invalid settings or an exception
      // yield null, not a stale name.
      if (string.IsNullOrEmpty(m_sDefaultPrinter) | bStartNewSession)
      {
        try
        {
          m_sDefaultPrinter = null;
          using (System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument())
          {
            if (pd.PrinterSettings.IsValid)
              m_sDefaultPrinter = pd.PrinterSettings.PrinterName;
          }
        }
        catch (Exception)
        {
        }
      }
      return m_sDefaultPrinter;
    }

    private List<string> m_installedPrinters = new List<string>();
    public override List<string> GetInstalledPrinters(bool bStartNewSession)
    {
      if (bStartNewSession)
        m_installedPrinters.Clear();

      try
      {
        if (null == System.Drawing.Printing.PrinterSettings.InstalledPrinters)
          return m_installedPrinters;
      }
      catch (Exception)
      {
      }

      try
      {
        // The list is filled only while it is empty, so calls without a refresh return the same
        // cached list object. Callers that change it change the cache.
        if (m_installedPrinters.Count < 1)
          foreach (string sPrinterName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            m_installedPrinters.Add(sPrinterName);
      }
      catch (Exception)
      {
      }
      return m_installedPrinters;
    }
    // --- PrinteDocument
  };

  internal class CIntalledPrinters_RF : CIntalledPrinters
  {
    // +++ ReachFramework

    private string m_sDefaultPrinter = null;
    public override string GetDefaultPrinterName(bool bStartNewSession)
    {
      if (string.IsNullOrEmpty(m_sDefaultPrinter) | bStartNewSession)
      {
        try
        {
          using (System.Printing.LocalPrintServer lps = new System.Printing.LocalPrintServer())
          {
            m_sDefaultPrinter = System.Printing.LocalPrintServer.GetDefaultPrintQueue().FullName;
          }
        }
        catch (Exception)
        {
          // An exception returns null here but keeps any earlier cached name, which later calls
          // without a refresh will still return.
          return null;
        }
      }
      return m_sDefaultPrinter;
    }

    private List<string> m_installedPrinters = new List<string>();
    public override List<string> GetInstalledPrinters(bool bStartNewSession)
    {
      if (bStartNewSession)
        m_installedPrinters.Clear();

      if (m_installedPrinters.Count < 1)
      {
        try
        {
          using (System.Printing.PrintServer ps = new System.Printing.PrintServer())
          {
            // Both local queues and connected network queues are added, each by its full name.
            foreach (System.Printing.PrintQueue pq in ps.GetPrintQueues(
                new[] {
                        System.Printing.EnumeratedPrintQueueTypes.Local
                      , System.Printing.EnumeratedPrintQueueTypes.Connections
                })
              )
              m_installedPrinters.Add(pq.FullName);
          }
        }
        catch (Exception)
        {
        }
      }
      return m_installedPrinters;
    }
    // --- ReachFramework
  };
}
