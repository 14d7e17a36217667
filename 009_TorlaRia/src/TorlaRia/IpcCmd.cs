namespace TorlaRia
{
    /// <summary>
    /// The prefix gives the direction: All2Pr from any client to the processor, CP2Pr from the
    /// settings UI or log window, Pr2All broadcast and Pr2CP to the settings UI. Values are
    /// implicit and sequential, so inserting a member shifts every later code and both sides must
    /// use the same build.
    /// </summary>
    internal enum IpcCmd
    {
        // client to processor cmds
        All2Pr_Quit = 0,
        All2Pr_LogMessage,

        CP2Pr_Clearlog,             // from settings UI to processor
        CP2Pr_SettingsChanged,      // from settings UI to processor 
        CP2Pr_GiveMeFileList,       // from loginputWindow to processor to extract all files in hotfoldersEx.zip arhive 
        CP2Pr_CancelDocument,       // from loginputWindow to processor to cancel  ed document in queue
        CP2Pr_Command,              // from loginputWindow to processor to command proc to stopm start, other cmds
        CP2Pr_InfoRequest,           // from loginputWindow to processor to request info text
        CP2Pr_GetSnapshot,
        CP2Pr_SetSnapshot,

        // processor to client cmds
        Pr2All_Alive,
        Pr2All_Closing,

        Pr2CP_FileProcessing,       // file processing in progress 
        Pr2CP_RuleStatusChanged,    // rule status changed. Result contains new status 
        Pr2CP_SettingsWereReloaded, // settings was changed from outside (INI file edited), user must save opened config if he want edit 
        Pr2CP_SettingsChanged,      // settings was changed from another config processor app, user has opened (Tray icon)
        Pr2CP_ShowTextBox,
        Pr2CP_HideTextBox,
        Pr2CP_LogCleared,          // send confirmation clear cmd execution
        Pr2CP_DbgInfoText,
        Pr2CP_FileList,            // The response to a request g_StrictFileList

        /// <summary>
        /// Unknown is -1 so it never collides with the sequential codes.
        /// </summary>
        Unknown = -1,
    }
}
