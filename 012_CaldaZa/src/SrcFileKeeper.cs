/*
 * Keeps a source file usable while it is being processed. The constructor checks the path and,
 * when a copy is requested or the file cannot be opened for reading, copies the file into the
 * helper folder under a unique name. It then rewrites the caller's path to point at that copy.
 * Dispose deletes the copy. Failures reach the caller as an exception whose Data["rc"] holds the
 * RC. URLs pass through unchanged.
 */
using System;
using System.IO;
using Utils;

namespace CaldaZa
{
	/// <summary>
	/// This class managing temp file that can be created from source file.
	/// The main goal is to keep file while it using and to delete it after.
	/// </summary>
	internal class SrcFileKeeper : IDisposable
	{
		/// <summary>
		/// Set only when a copy was made, and otherwise left null. This is the path Dispose
		/// deletes.
		/// </summary>
		String sTempSrcFile;
		string m_sLogFilePath;
		string m_sHelperFolder;

		public
			SrcFileKeeper( ref String sSrcFilePath,
				String sLogFilePath, String sHelperFolder,
				Boolean bUseCopyOfTheSourceFile )
		{
			m_sLogFilePath = sLogFilePath;
			m_sHelperFolder = sHelperFolder;

			String sNewFilePath = sSrcFilePath;
			// A separate variable is used so that the caller's path changes only after preparation
			// succeeds.
			RC rc = PrepareSourceFile( ref sNewFilePath, bUseCopyOfTheSourceFile );
			if ( rc.IsNotSUCCESS() )
			{
				// The RC is stored in Data under "rc". This is the same key PrepareSourceFile
				// looks for in the exceptions it catches.
				Exception ex =
					new Exception( "SrcFileKeeper.PrepareSourceFile() failed! Error code: " + rc.ToString() +
						"; sNewFilePath = " + sNewFilePath +
						"; m_sLogFilePath = " + m_sLogFilePath )
						{ Data = { { "rc", rc } } };
				throw ex;
			}

			// A changed path means a temporary copy exists and must be removed on Dispose.
			if ( sNewFilePath != sSrcFilePath )
			{
				sTempSrcFile = sNewFilePath;
				sSrcFilePath = sNewFilePath;
			}
		}

		public void Dispose()
		{
			sTempSrcFile.DeleteFile();
		}

		private RC PrepareSourceFile( ref String sFile, Boolean bUseCopyOfTheSourceFile )
		{
			Logging.SpannedMsgToLog( m_sLogFilePath,
				"SrcFileKeeper.PrepareSourceFile() entry" );

			//failure will be handled by the main commands handler
			if ( Common.IsURL( sFile ) )
				return RC.SUCCESS;

			// URLs have already returned SUCCESS above, so they skip this existence check and
			// never get a copy.
			if ( !FileTools.IsFileExists( sFile ) )
			{
				Logging.ErrorMsgToLog( m_sLogFilePath, "Unable to find file: '" + sFile + "'" );
				return RC.FILE_NOT_FOUND;
			}

			// check file access
			bool bCanOpenRead = FileTools.CanOpenFile( sFile, (int)FileAccess.Read );

			Logging.SpannedMsgToLog( m_sLogFilePath,
				"bUseCopyOfTheSourceFile = " + bUseCopyOfTheSourceFile );

			Logging.SpannedMsgToLog( m_sLogFilePath,
				"bCanOpenRead = " + bCanOpenRead );

			// A copy is made either on request or when read access fails.
			if ( bUseCopyOfTheSourceFile || !bCanOpenRead )
			{
				Logging.WarningMsgToLog( m_sLogFilePath,
					"SrcFileKeeper.PrepareSourceFile('" + sFile +
					"') - should copy source file to temp folder" );

				// Copy the source file to tempfolder
				String sFileName = FileTools.GetFileNameExt( sFile );
				// The copy keeps the original file name and extension inside the helper folder,
				// and the name returned on the next line is the one copied to.
				String sNewFile = FileTools.CombinePath( m_sHelperFolder, sFileName );
				String sUniquefile = FileTools.CreateUnicueFileName( ref sNewFile, false, 218 );

				try
				{
					if ( !FileTools.CopyFile( ref sFile, ref sUniquefile ) )
					{
						Logging.ErrorMsgToLog( m_sLogFilePath,
							"CSrcFileKeeper.PrepareSourceFile() is unable to copy file '" + sFile +
							"' to '" + sUniquefile + "'" );
						return RC.FAILED_COPY_TO_TEMP;
					}
				}
				catch ( Exception ex )
				{
					// An exception that carries its own RC keeps that code, and any other
					// exception becomes FAILED_COPY_TO_TEMP.
					if ( ex.Data.Contains( "rc" ) )
					{
						Logging.ErrorMsgToLog( m_sLogFilePath,
							"CSrcFileKeeper.PrepareSourceFile(): " + ex.Message );
						return (RC)ex.Data[ "rc" ];
					}
					else
					{
						Logging.ErrorMsgToLog( m_sLogFilePath,
							"SrcFileKeeper.PrepareSourceFile() is unable to copy file '" + sFile +
							"' to '" + sUniquefile + "'. Exception message = '" + ex.Message + "'" );

						return RC.FAILED_COPY_TO_TEMP;
					}
				}
				// The path is replaced only after a successful copy.
				sFile = sUniquefile;
				Logging.SpannedMsgToLog( m_sLogFilePath, "New source file path: " + sFile );
			}

			return RC.SUCCESS;
		}
	} //class SrcFileKeeper
}
