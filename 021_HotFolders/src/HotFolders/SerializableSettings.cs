/*
 * Holds the global Hot Folders options, loading them from an IniFile with Get, writing them back
 * with Set, and describing them as editable property items in Get_PIL. Get_PIL builds a fresh
 * instance through Get, so each item shows the stored value next to its default. All three use the
 * same section and key names, so a key renamed in one place must be renamed in all of them. The
 * static core supplies the application name, the settings folder and the processing-folder macros,
 * and it must be assigned before any default that uses it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders
{
  public class SerializableSettings
  {
    /// <summary>
    /// Section and key names shared by Get, Set and Get_PIL; several other keys are written as
    /// string literals and must match across the three in the same way.
    /// </summary>
    public const string sn_HotFolders = "HotFolders";
    public const string en_ErrorHandlingMode = "ErrorHandlingMode";
    public const string en_MultitaskMode = "MultitaskMode";
    public const string en_Fifo = "Fifo";
    public const string en_LockedFilesTimeout = "LockedFilesTimeout";
    public const string en_NewFilesTimeout = "NewFilesTimeout";
    public const string en_TaskNumberLimit = "TaskNumberLimit";
    public const string en_DefaultFolder = "DefaultFolder";
    public const string en_ProcessingFolder = "ProcessingFolder";
    public const string en_CpuMaxUsage = "CpuMaxUsage";
    public const string en_EndUnusedBackgroundProcesses = "EndUnusedBackgroundProcesses";
    public const string en_LogSuccessfullyProcessedJobsWithoutDetail = "LogSuccessfullyProcessedJobsWithoutDetail";

    /// <summary>
    /// Defaults serve both as fallbacks in Get and as reset values in Get_PIL; the locked-file wait
    /// is in milliseconds and the new-file delay in seconds.
    /// </summary>
    internal const int def_lockedFilesTimeout = 10;
    internal const int def_newFilesTimeout = 0;
    public const int def_ResponseTimeout_minutes = 5;
    public const int def_TaskProcessingTimeout_minutes = 10;

    /// <summary>
    /// These initial values hold only until Get overwrites them from the ini.
    /// </summary>
    public decimal responseTimeout_minutes = def_ResponseTimeout_minutes;
    public decimal taskProcessingTimeout_minutes = def_TaskProcessingTimeout_minutes;

    /// <summary>
    /// Dereferenced without a null check in Def_defaultFolder, while the processing-folder lookups
    /// tolerate null through ?. operators.
    /// </summary>
    internal static Core core;

    public string defaultFolder;
    public string unableToProcessFolder;
    public string processingFolder;
    public List<string> srcPwd;
    public bool deleteEmptySubfolders;
    public bool recurseSubfolders;

    public ErrorHandlingMode errorHandlingMode;
    public MultitaskMode multitaskMode;
    public bool fifo;
    public int lockedFilesTimeout;
    public int newFilesTimeout;
    public int taskNumberLimit;
    public int cpuMaxUsage;
    public bool endUnusedBackgroundProcesses;
    public bool logSuccessfullyProcessedJobsWithoutDetail;

    public static string Def_defaultFolder
    {
      get
      {
        var drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        // A drive-letter root such as "D:\" passes (length 3, ':' at index 1), giving
        // "D:\<AppName> Data"; a root of any other shape, such as a network share, falls back to
        // "Data" under the settings folder.
        if (drive.Length == 3 && drive[1] == ':')
          return LongPath.Combine(drive, core.AppName + " Data");
        return LongPath.Combine(core.settingsFolder, "Data");
      }
    }
    /// <summary>
    /// Built from the default root rather than from a custom defaultFolder; Get instead derives its
    /// fallback from the loaded defaultFolder.
    /// </summary>
    public static string Def_unableToProcessFolder => Def_defaultFolder + @"\Unable to process";
    /// <summary>
    /// At least 2: one logical core gives 2, and eight give 8, matching the picker minimum of 2.
    /// </summary>
    internal static int Def_TaskNumberLimit => Math.Max(2, Environment.ProcessorCount);

    public static PropertyItemList Get_PIL(in IniFile from, PropertyItemList lst)
    {
      // A null list is replaced, so callers may pass null to start fresh or pass a list to append
      // to.
      if (lst == null) lst = new PropertyItemList();

      // Loads the current values so each picker shows what is stored, with defaults already filled
      // in.
      var d = new SerializableSettings();
      d.Get(from);

      var fpg = T._("Files and folders");
      lst.AddFolderPicker(fpg, sn_HotFolders, en_DefaultFolder,
                          T._("Default folder"), d.defaultFolder, Def_defaultFolder);
      lst.AddFolderPicker(fpg, sn_HotFolders, en_ProcessingFolder,
                          T._("Processing folder"), d.processingFolder, core?.defaultProcessingFolder ?? "", fpath => core.ExpandPathMacros(fpath));

      // Enum values without a case fall through to their raw name, so new members still show in
      // the list box.
      static string GetNameOf_ErrorHandlingMode(ErrorHandlingMode v)
      {
        switch (v)
        {
          case ErrorHandlingMode.BreakActionsChainOnError: return T._("Break root actions chain on error");
          case ErrorHandlingMode.BreakRuleOnError:         return T._("Break rule on error");
          case ErrorHandlingMode.StopRuleOnError:          return T._("Stop rule on any error");
          default: return v.ToString();
        }
      }
      static string GetNameOf_MultitaskMode(MultitaskMode v)
      {
        switch (v)
        {
          case MultitaskMode.SingleTaskForAllRules: return T._("Single task", "Context: Multitasking mode: -Single taks for all rules -Multiple tasks");
          case MultitaskMode.MultiTask:             return T._("Multiple tasks", "Context: Multitasking mode: -Single taks for all rules -Multiple tasks");
          default: return v.ToString();
        }
      }

      // Each item takes a group, a section, a key, a caption, the current value and the default;
      // the key here must match the literal used in Get and Set.
      lst.AddFolderPicker(fpg, sn_HotFolders, "UnableToProcessFolder",
                          T._("\"Unable to process\" folder", "Means: \"Unable to process\" folder"),
                          d.unableToProcessFolder, Def_unableToProcessFolder);

      lst.AddBool(fpg, sn_HotFolders, "DeleteEmptySubfolders",
                           T._("Delete empty subfolders"), d.deleteEmptySubfolders, false).HelpTooltip =
      T._("Delete unused empty subfolders from Hot Folder");

      lst.AddBool(fpg, sn_HotFolders, "RecurseSubfolders",
                           T._("Process subfolders"), d.recurseSubfolders, true);

      // Accepts 0 through int.MaxValue in steps of 1, shown with a millisecond suffix.
      lst.AddLongUpDown(fpg, sn_HotFolders, en_LockedFilesTimeout,
                        T._("Wait for locked files in Hot folder"),
                        d.lockedFilesTimeout, def_lockedFilesTimeout, 0, int.MaxValue, 1, "{0} " + T._("msec", "Means: millisecond"));

      lst.AddBool(fpg, sn_HotFolders, en_Fifo,
                  T._("Process only one file at a time"), d.fifo, false).HelpTooltip =

        T._("If enabled:\n"
          + "The program processes one file at a time within each Hot Folder. Files "
          + "are handled sequentially — the next file starts only after the current "
          + "one finishes.\n"
          + "If disabled (by default):\n"
          + "Several files can be processed simultaneously, i.e., "
          + "all files detected in a Hot Folder are taken and placed into a processing queue.");

      lst.AddLongUpDown(fpg, sn_HotFolders, en_NewFilesTimeout,
                        T._("Postpone processing after file detection"),
                        d.newFilesTimeout, def_newFilesTimeout, 0, int.MaxValue, 1, "{0} " + T._("sec", "Means: second")).HelpTooltip =

        T._("Set a time delay before processing a file that was detected by "
            + "the program when it appeared in a Hot Folder");

      lst.AddPasswordListPicker(fpg, sn_HotFolders, "SrcPwd",
                                T._("Password list"), d.srcPwd, new List<string>())
         .HelpTooltip = T._("Enter the password for the source "
             + "files if they are password-protected. "
             + "If your files are protected with more than "
             + "one password, you can specify multiple passwords, "
             + "too (each on a separate line)");




      var g_task = T._("Multitasking");
      // The stored enum is passed as a list index; the default index 1 matches the fallback
      // integer Get uses.
      lst.AddListBox(g_task, sn_HotFolders, en_MultitaskMode,
                             T._("Multitasking mode"), (int)d.multitaskMode, 1,
                      Utils.LocalizedEnums.NamesOf<MultitaskMode>(GetNameOf_MultitaskMode)).HelpTooltip =

        T._("TorlaRia operates in two modes: \"Single task\" or \"Multiple tasks\".\n" +
            "\"Multiple tasks\" mode (enabled by default)\n" +
            "In this mode, the program creates multiple tasks to process many files simultaneously without specific sorting. The number of concurrent tasks depends on the logical CPU cores and can be adjusted manually (\"Task number limit\"). Adjusting this number allows you to maximize or minimize the PC workload, freeing up resources as needed.\n" +
            "Note: This mode is automatically disabled when activating \"Disable multitasking for this Hot Folder\" or enabling any type of sorting (e.g., \"By date\").\n" +
            "\n" +
            "\"Single task\" mode\n" +
            "Processes only one file at a time, coming from one Hot Folder. The program selects one task (file) from the Hot Folder with the highest priority that has incoming files before proceeding to other tasks");

      // The range of 2 to 2048 keeps the lower bound equal to the minimum Def_TaskNumberLimit
      // produces.
      lst.AddLongUpDown(g_task, sn_HotFolders, en_TaskNumberLimit,
                        T._("Task number limit"),
                        d.taskNumberLimit, Def_TaskNumberLimit, 2, 2048, 1).HelpTooltip =

        T._("Set the number of simultaneously handled tasks (files). By default, this number matches the number of logical CPU cores. You can adjust it to either maximize the workload on your PC or reduce it to free up resources.");




      var g_other = T._("Miscellaneous", "Context: Settings > Miscellaneous");
      lst.AddListBox(g_other, sn_HotFolders, en_ErrorHandlingMode,
                             T._("Error handling mode"), (int)d.errorHandlingMode, 1,
                             Utils.LocalizedEnums.NamesOf<ErrorHandlingMode>(GetNameOf_ErrorHandlingMode));





      var g_ng = T._("Task processor");
      // One picker edits both timeouts: t1 carries the response timeout and t2 the task-processing
      // timeout, both in minutes.
      lst.AddCustomDialogPicker(g_ng, sn_HotFolders, "Timeout",
                                    T._("Timeout"),
                                    new CustomDialogData<Controls.Timeout_PickerControl>(null,
                                                      new Controls.Timeout_PickerControl.Data()
                                                                  { t1 = d.responseTimeout_minutes,
                                                                    t2 = d.taskProcessingTimeout_minutes,
                                                                    def_response = def_ResponseTimeout_minutes,
                                                                    def_task = def_TaskProcessingTimeout_minutes})).HelpTooltip =

        T._("Set a time limit for processing a single file. After this time is over, the program will proceed to another file");

      // 20 to 100 percent with a default of 80, the same fallback Get uses.
      lst.AddLongUpDown(g_ng, sn_HotFolders, en_CpuMaxUsage,
                        T._("Maximum CPU usage"),
                        d.cpuMaxUsage, 80, 20, 100, 1, "{0}%").HelpTooltip =

        T._("Set maximum CPU usage limit for TorlaRia.\n" +
            "TorlaRia won't process the next file if the CPU usage level is higher than the specified value.");




      // Reads the value straight from the ini under the "Log" section instead of from d, and with
      // the "Log" section rather than the Hot Folders one.
      lst.AddBool(T._("Log"), "Log", en_LogSuccessfullyProcessedJobsWithoutDetail,
                             T._("Log successfully processed jobs without detail"), from.GetBool("Log", "LogSuccessfullyProcessedJobsWithoutDetail", false), false);
      return lst;
    }

    public void Get(in IniFile ini)
    {
      defaultFolder = ini.GetString(sn_HotFolders, en_DefaultFolder, "");
      // An empty or missing value falls back to the computed default, so defaultFolder is never
      // left empty.
      if (defaultFolder.IsNullOrEmpty()) defaultFolder = Def_defaultFolder;

      // May still contain macros; Get_PIL expands them for display through core.ExpandPathMacros.
      processingFolder = ini.GetString(sn_HotFolders, en_ProcessingFolder, core?.defaultProcessingFolder ?? "");

      unableToProcessFolder = ini.GetString(sn_HotFolders, "UnableToProcessFolder", "");
      // Derived from the loaded defaultFolder, so a custom default folder moves this fallback with
      // it.
      if (unableToProcessFolder.IsNullOrEmpty()) unableToProcessFolder = defaultFolder + @"\Unable to process";

      srcPwd = ini.GetEncryptedStringList(sn_HotFolders, "SrcPwd");
      // The stored integer is cast to the enum without range checks; an unknown number keeps its
      // raw value.
      errorHandlingMode = (ErrorHandlingMode)ini.GetInt(sn_HotFolders, en_ErrorHandlingMode, 1);
      multitaskMode = (MultitaskMode)ini.GetInt(sn_HotFolders, en_MultitaskMode, 1);
      fifo = ini.GetBool(sn_HotFolders, en_Fifo, false);
      lockedFilesTimeout = ini.GetInt(sn_HotFolders, en_LockedFilesTimeout, def_lockedFilesTimeout);
      newFilesTimeout = ini.GetInt(sn_HotFolders, en_NewFilesTimeout, def_newFilesTimeout);
      taskNumberLimit = ini.GetInt(sn_HotFolders, en_TaskNumberLimit, Def_TaskNumberLimit);
      cpuMaxUsage = ini.GetInt(sn_HotFolders, en_CpuMaxUsage, 80);
      // Both timeouts live under the one "Timeout" key, told apart by the trailing 0 and 1; Set
      // writes them with the same pair, so the two must stay in step.
      responseTimeout_minutes = ini.GetFloat(sn_HotFolders, "Timeout", def_ResponseTimeout_minutes, 0);
      taskProcessingTimeout_minutes = ini.GetFloat(sn_HotFolders, "Timeout", def_TaskProcessingTimeout_minutes, 1);

      deleteEmptySubfolders = ini.GetBool(sn_HotFolders, "DeleteEmptySubfolders", false);
      recurseSubfolders = ini.GetBool(sn_HotFolders, "RecurseSubfolders", true);

      endUnusedBackgroundProcesses = ini.GetBool(sn_HotFolders, en_EndUnusedBackgroundProcesses, false);
      // Stored in the "Log" section, unlike every other option here.
      logSuccessfullyProcessedJobsWithoutDetail = ini.GetBool("Log", en_LogSuccessfullyProcessedJobsWithoutDetail, false);
    }

    public void Set(in IniFile ini)
    {
      ini.SetString(sn_HotFolders, en_DefaultFolder, defaultFolder);

      // Null when core is null, which sends the path through the macro-shortening branch below.
      var exp = core?.ExpandPathMacros(core.defaultProcessingFolder);
      // If the folder equals the expanded default, the unexpanded default is written back, so the
      // stored value keeps following the macro; any other folder is shortened with whatever macros
      // match.
      if (exp != null && exp.IsPathEquals(processingFolder))
        ini.SetString(sn_HotFolders, en_ProcessingFolder, core.defaultProcessingFolder);
      else
        ini.SetString(sn_HotFolders, en_ProcessingFolder, processingFolder.ShortenPathUsingMacros());

      ini.SetString(sn_HotFolders, "UnableToProcessFolder", unableToProcessFolder);
      // Passwords are stored through the encrypted list writer, paired with GetEncryptedStringList
      // in Get.
      ini.SetEncryptedStringList(sn_HotFolders, "SrcPwd", srcPwd);
      ini.SetInt(sn_HotFolders, en_ErrorHandlingMode, (int)errorHandlingMode);
      ini.SetInt(sn_HotFolders, en_MultitaskMode, (int)multitaskMode);
      ini.SetBool(sn_HotFolders, en_Fifo, fifo);
      ini.SetInt(sn_HotFolders, en_LockedFilesTimeout, lockedFilesTimeout);
      ini.SetInt(sn_HotFolders, en_NewFilesTimeout, newFilesTimeout);
      ini.SetInt(sn_HotFolders, en_TaskNumberLimit, taskNumberLimit);
      ini.SetInt(sn_HotFolders, en_CpuMaxUsage, cpuMaxUsage);
      ini.SetFloat(sn_HotFolders, "Timeout", responseTimeout_minutes, 0);
      ini.SetFloat(sn_HotFolders, "Timeout", taskProcessingTimeout_minutes, 1);

      ini.SetBool(sn_HotFolders, "DeleteEmptySubfolders", deleteEmptySubfolders);
      ini.SetBool(sn_HotFolders, "RecurseSubfolders", recurseSubfolders);

      ini.SetBool(sn_HotFolders, en_EndUnusedBackgroundProcesses, endUnusedBackgroundProcesses);
      ini.SetBool("Log", en_LogSuccessfullyProcessedJobsWithoutDetail, logSuccessfullyProcessedJobsWithoutDetail);
    }
  }
}
