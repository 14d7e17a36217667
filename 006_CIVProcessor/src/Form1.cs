/*
 * Prints an Inventor document from the command line with no user interaction, then ends the
 * process with an exit code. The constructor starts an Apprentice server and puts its binary
 * folder on PATH. The form's Load handler reads the verb, file, printer, copies, color flag, page
 * ranges and log path, then opens the file and calls Print. Print sets printer options on the
 * document's print manager and submits jobs. Every outcome ends in CloseApp, which calls
 * Environment.Exit, so no code after a CloseApp call runs.
 */
using Inventor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;
using IO = System.IO;


namespace CIVProcessor
{
    public class Form1 : System.Windows.Forms.Form
    {
        private System.ComponentModel.Container components = null;
        private ApprenticeServerComponent m_oserver;
        private ApprenticeServerDocument  m_odocument;
		private string  m_sVerb;
        private const string m_cPRINT = "print";
		private string  m_sDocumentFile;
		private string  m_sPrinterName;
		private bool	m_bGrayscaleMode;
		private int     m_nCopyesToPrint;
		/// <summary>
		/// "no" and "*" turn logging off; this default stays until Form1_Load reads args[7], so
		/// messages logged before then are dropped.
		/// </summary>
		private string  sLogFilePath = "no";

#region log

		//This methodds saves text messages to specified log file(created on the fly). 
		//Used for debug purpose.
		private void MsgToLog(string msg)
		{
			if((sLogFilePath == "*")||(sLogFilePath=="no"))	return;
			// Appends when the file already exists and creates it otherwise; any write error is
			// swallowed so logging can never stop a print.
			bool append = IO.File.Exists( sLogFilePath );
			try
			{
				using(IO.StreamWriter w = new IO.StreamWriter( sLogFilePath,append,System.Text.Encoding.Unicode ) )
				{
					w.WriteLine("<span>{0}</span>",msg);
				}
			}
			catch 
			{
			}
		}
		private void CloseApp(uint uExitCode,string sErr)
		{
			MsgToLog("CloseApp("+sErr+")");
			// Only 1 means success and gives process exit code 0; every other value gives exit
			// code 1.
			if (uExitCode == 1)//success
				Environment.Exit(0);
			else
				Environment.Exit(1);
		}
#endregion log

#region Input parameter
        // Page range definition class. Defines which pages will be printed
		public class PagesRangeType     // class defines range
		{
            /// <summary>
            /// With no ranges loaded, the default is to print everything.
            /// </summary>
            public PagesRangeType()
            {
                bPrintAll = true;
            }

			public class RangeItemType // class defines only one range
			{
				public RangeItemType()
				{
					nPageFirst = nPageLast = 0;
				}
				public int nPageFirst;
				public int nPageLast;
			}
			public bool bPrintAll;			//range all includes "all" keyword
			public List<RangeItemType> ranges = new List<RangeItemType>();
			//parses substring (p)-(q) and appends it to ranges list
			private bool AppendRange(string substr) 
			{
				if(substr.Length == 0) return false;
				RangeItemType range = new RangeItemType();
				// Splits at the first dash, so "2-4" gives pages 2 to 4, while "-3" gives an empty
				// first part, which fails to convert and is rejected.
				int index = substr.IndexOf('-');
				try
				{
					if(index < 0)
					{
						// A lone number such as "5" becomes the range 5 to 5.
						range.nPageFirst = range.nPageLast = Convert.ToInt32( substr );
					}
					else
					{
						range.nPageFirst = Convert.ToInt32( substr.Substring(0,index) );
						range.nPageLast  = Convert.ToInt32( substr.Substring(index+1) );
					}
					ranges.Add(range);
				}
				catch
				{
					// A piece that does not parse is left out of ranges without any other report.
					return false; // failure
				}
				return true;
			}
			public bool LoadFromString(string str)
			{
				str = str.ToLower();
				// Only the exact word "all", in any letter case, selects printing everything;
				// anything else is parsed as a comma-separated list.
				if(str == "all")
				{
					bPrintAll = true;
					return true;
				}
				bPrintAll = false;
				int p = 0;
				// The loop runs one step past the end so the text after the last comma is still
				// parsed; for "1-3,5" this adds the ranges 1 to 3 and 5 to 5.
				for(int q=0; q <= str.Length; q++)
				{
					if(q == str.Length)
					{
						AppendRange( str.Substring(p, q-p) );
						break;
					}
					else if( str[q] == ',' )
					{												
						AppendRange( str.Substring(p, q-p) );
						p = q = q+1;
					}
				}
				// True when at least one piece parsed, even if others were skipped.
				return (ranges.Count > 0);
			}
		}
			PagesRangeType m_PagesRange = new PagesRangeType();
		/// <summary>
		/// Nothing in this class sets this to false, so drawings always take their orientation from
		/// the first sheet.
		/// </summary>
		private bool	m_bAutoOrientation = true;
#endregion Input parameter		
		
		// Initializes ApprenticeServer
	public Form1()
	{
		try
		{	m_oserver = new ApprenticeServerComponent();
            // Runs only after the server object exists, because it reads the server's install
            // path.
            AddInventorPath();
		}
		catch (System.SystemException e)
		{
			MsgToLog("Failed to create an instance of ApprenticeServerComponent. Exception message:" + e.Message);
			// Exits with failure before the form is built.
			CloseApp(0, "Failed to create an instance of ApprenticeServerComponent. Exception message:" + e.Message);
		}
		m_odocument = null;

		//
		// Required for Windows Form Designer support.
		//
		InitializeComponent();

	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
			if( disposing )
		{
			if (components != null) 
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(285, 213);
            this.Name = "Form1";
            this.Text = "Inventor File Display C# Demo";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			System.Windows.Forms.Application.Run(new Form1());
		}
                       
		// Fetches input parameters, opens the document and prints it
		private void Form1_Load(object sender, System.EventArgs e)
		{
			// args[0] is the program path, so the verb is args[1] and "print" needs eight entries
			// in total.
			string[] args = Environment.GetCommandLineArgs();
			if(args.Length < 2)
			{
				CloseApp(0,"");
			}
			m_sVerb = args[1].ToLower();
			// interpret verb
			//
			if( m_sVerb == m_cPRINT)//the verb "print" implies six more parameters
			{
				if(args.Length < 8)
				{
					CloseApp(0,"");
				}
				m_sDocumentFile = args[2];
				if ( !IO.File.Exists(m_sDocumentFile) ) 
				{
					CloseApp(0, "!File.Exists("+m_sDocumentFile+")");
				}
				m_sPrinterName = args[3];
				try
				{
					// If conversion fails, the copy count stays 0 and is rejected below; if only
					// args[5] fails, grayscale stays off.
					m_nCopyesToPrint = Convert.ToInt32(args[4]);
					m_bGrayscaleMode = Convert.ToInt32(args[5]) != 0;
				}
				catch
				{
				}
				m_PagesRange.LoadFromString(args[6]);
				// Logging starts only here, so the earlier exits leave no log entry.
				sLogFilePath = args[7];
				//Validate parameters
				if(m_nCopyesToPrint <= 0)
				{
					CloseApp(0, "nCopyesToPrint <= 0");
				}
				// Catches a range string in which no piece parsed.
				if(!m_PagesRange.bPrintAll && (m_PagesRange.ranges.Count == 0))
				{
					CloseApp(0, "!PagesRange.bPrintAll && (PagesRange.ranges.Count == 0)");
				}
			}
			else//wrong verb
			{
				CloseApp(0, "Wrong verb value: args[1].ToLower() = '"+m_sVerb+"'");
			}

#region open indicated file through Apprentice server
			try{
				m_odocument = m_oserver.Open(m_sDocumentFile);
			}
			catch (System.Exception ex)
			{
				CloseApp(0, "Unable to open file '"+m_sDocumentFile+"'. Exception message: "+ex.Message);
			}
#endregion open indicated file through Apprentice server
			
			try
			{
				// A false result from Print skips this exit and reaches the FAIL exit below.
				if(Print()) CloseApp(1, "success"); //success
			}
			catch (System.Exception ex)
			{
				CloseApp(0, "Unable to print file '"+m_sDocumentFile+"'. Exception message: "+ex.Message);
			}
			CloseApp(0, "FAIL");
		}

		//
		// Call ApprenticePrintManager members to define printer and printing options and print.
		// Drawings get orientation, scale and sheet ranges; other documents are printed as a whole.
		private bool Print() 
		{
			// Drawing documents are cast to the drawing print manager below, which adds sheet
			// range, scale and orientation settings.
			ApprenticePrintManager printManager = m_odocument.PrintManager;
            DocumentTypeEnum eDocType = m_odocument.DocumentType;
            switch (eDocType)
            {
                case DocumentTypeEnum.kUnknownDocumentObject:
                case DocumentTypeEnum.kNoDocument:
                    // Unknown or empty documents make Print return false, which Form1_Load reports
                    // as a failure.
                    return false;
                case DocumentTypeEnum.kDrawingDocumentObject: //.idw, .dwg
                {
                    ApprenticeServerDrawingDocument odrawingDocument = (ApprenticeServerDrawingDocument)m_odocument;
                    ApprenticeDrawingPrintManager  odrawingPrintManager = (ApprenticeDrawingPrintManager)printManager;
                    odrawingPrintManager.Printer = m_sPrinterName;
                    if (m_bAutoOrientation)
                    {
                        // The Sheets collection is read at index 1, so a sheet wider than it is
                        // tall gives landscape and any other shape gives portrait.
                        if (odrawingDocument.Sheets[1].Width > odrawingDocument.Sheets[1].Height) odrawingPrintManager.Orientation = PrintOrientationEnum.kLandscapeOrientation;
                        else odrawingPrintManager.Orientation = PrintOrientationEnum.kPortraitOrientation;
                    }
                    
                    odrawingPrintManager.ScaleMode = PrintScaleModeEnum.kPrintFullScale;
                    if (m_bGrayscaleMode) odrawingPrintManager.ColorMode = PrintColorModeEnum.kPrintGrayScalePalette;
                    else odrawingPrintManager.ColorMode = PrintColorModeEnum.kPrintColorPalette;
                    odrawingPrintManager.NumberOfCopies = m_nCopyesToPrint;
                    if (m_PagesRange.bPrintAll)
                    {
                        odrawingPrintManager.PrintRange = PrintRangeEnum.kPrintAllSheets;
                        odrawingPrintManager.SubmitPrint();
                    }
                    else
                    {
                        odrawingPrintManager.PrintRange = PrintRangeEnum.kPrintSheetRange;
                        if (m_PagesRange.ranges.Count == 0)
                        {
                            CloseApp(0, "PagesRange.ranges.Count = 0");
                        }
                        else
                        {
                            // Each range is set and submitted as its own print job, so "1-2,4"
                            // sends two jobs, and each job prints the requested number of copies.
                            for (int count = 0; count < m_PagesRange.ranges.Count; count++)
                            {
                                odrawingPrintManager.SetSheetRange(
                                    m_PagesRange.ranges[count].nPageFirst,
                                    m_PagesRange.ranges[count].nPageLast);
                                    odrawingPrintManager.SubmitPrint();
                            }
                        }
                    }
                    break;
                }
                default: //.iam, .ipt, .ipn
                {
                    // Parts, assemblies and presentations get only printer, color and copy
                    // settings, and the page range argument is ignored for them.
                    printManager.Printer = m_sPrinterName;
                    if (m_bGrayscaleMode) printManager.ColorMode = PrintColorModeEnum.kPrintGrayScalePalette;
                    else printManager.ColorMode = PrintColorModeEnum.kPrintColorPalette;
                    printManager.NumberOfCopies = m_nCopyesToPrint;
                    printManager.SubmitPrint();
                    break;
                }
            }
			// Reached for every document type that was submitted, including each drawing range.
			return true;
		}//Print()
        public void AddInventorPath()
        {
            String path = Environment.GetEnvironmentVariable("PATH");
            String installPath = m_oserver.InstallPath;
            // A 32-bit process on a 64-bit system uses the Bin32 folder; every other case uses
            // Bin.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                installPath += "Bin32";
            else
                installPath += "Bin";

            // The check ignores letter case and skips the change when the folder is already on
            // PATH, so repeated calls add nothing.
            if (path.ToLower().Contains(installPath.ToLower()))
                return;

            path = path + ";" + installPath;
            // The change applies only to this process's environment.
            Environment.SetEnvironmentVariable("PATH", path);
        }
	}
}
