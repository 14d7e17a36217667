using System;

namespace CaldaZa
{
	public partial class AsposePDFHelper : CPrintingBase
	{
		/// <summary>
		/// Logs the end of the calling method, as LogMethodEntry logs its start.
		/// </summary>
		protected void LogMethodExit()
		{
			try
			{
				var frame = new System.Diagnostics.StackTrace(1, true).GetFrame(0);
				InfoLog(m_helperName + "." + frame.GetMethod().Name + "() exit");
			}
			catch (Exception)
			{
				InfoLog(m_helperName + ".XXX exit");
			}
		}
	}
}
