/*
 * Declares three internal enumerations with explicit integer values: product editions, command
 * codes and processor states. The two enums that have an Unknown member give it -1, outside the
 * non-negative range of their other members.
 */
namespace TorlaRia
{
    internal enum FMEdition
    {
        Free = 0,
        Trial = 1,
        Desktop = 2,
        Server = 3,
        Unknown = -1,
    }

    /// <summary>
    /// Codes 0 through 20 run without gaps. Unknown sits apart at -1.
    /// </summary>
    internal enum IpcCmd
    {
        All2Pr_Quit = 0,
        All2Pr_LogMessage = 1,
        CP2Pr_Clearlog = 2,
        CP2Pr_SettingsChanged = 3,
        CP2Pr_GiveMeFileList = 4,
        CP2Pr_CancelDocument = 5,
        CP2Pr_Command = 6,
        CP2Pr_InfoRequest = 7,
        CP2Pr_GetSnapshot = 8,
        CP2Pr_SetSnapshot = 9,
        Pr2All_Alive = 10,
        Pr2All_Closing = 11,
        Pr2CP_FileProcessing = 12,
        Pr2CP_RuleStatusChanged = 13,
        Pr2CP_SettingsWereReloaded = 14,
        Pr2CP_SettingsChanged = 15,
        Pr2CP_ShowTextBox = 16,
        Pr2CP_HideTextBox = 17,
        Pr2CP_LogCleared = 18,
        Pr2CP_DbgInfoText = 19,
        Pr2CP_FileList = 20,
        Unknown = -1,
    }

    internal enum ProcessorStatus
    {
        Closed = 0,
        Running = 1,
        Closing = 2,
        Connecting = 3,
    }
}
