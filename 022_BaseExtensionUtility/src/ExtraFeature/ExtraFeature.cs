/*
 * Runs a command-line tool that reads one or more -action switches, builds an Action object for
 * each, and runs them in order against one source document. TryAddAction maps each switch name
 * onto Action.Type, and Action.TryCreate builds the matching subclass. TryCreate also sets the
 * static Action.core, which every action uses for logging, paths and conversion calls. After each
 * action, MainLogic reloads srcFilepath from the Result/Filepath entry that the action saved to
 * the options ini file, so later actions work on the file an earlier one produced or renamed. If
 * the list holds a Break action, the first one runs alone and the processing setup is skipped.
 * Otherwise the first action whose code is not Success ends the chain.
 */
using BaseExtensionUtility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Utils;

namespace ExtraFeature
{
    class Program
    {
        /// <summary>
        /// The value returned by the base Run is cast to int and becomes the process exit code, so
        /// Success and each failure code reach the caller as numbers.
        /// </summary>
        static int Main(string[] args)
        {
            return (int)(new ExtraFeature().Run(args));
        }

        /// <summary>
        /// Core subclass that turns the -action switches into a list of actions and drives them
        /// through MainLogic. Every Action reaches its logging, paths and conversion calls through
        /// this instance.
        /// </summary>
        public class ExtraFeature : Core
        {
            /// <summary>
            /// Same object as the base options field, kept here under its derived type.
            /// </summary>
            readonly OptionsEx optionsEx;
            /// <summary>
            /// Actions in the order their -action switches were parsed. MainLogic runs them in this
            /// order.
            /// </summary>
            readonly List<Action> actions = new List<Action>();

            #region Constructor

            /// <summary>
            /// The OptionsEx instance goes to the base constructor and is then read back from
            /// options by cast, so both fields refer to one object. appName appears in the usage
            /// text and log messages.
            /// </summary>
            public ExtraFeature()
                : base(new OptionsEx())
            {
                appName = "ExtraFeature";
                optionsEx = (OptionsEx)options;
            }

            #endregion

            #region Main

            /// <summary>
            /// Parses all -action switches, then either runs a single Break action or initialises
            /// processing and runs each action in turn. Returns BadCmdLine when no action was
            /// accepted, otherwise the code of the Break action or of the last action run.
            /// </summary>
            public override Utils.RC MainLogic()
            {
                // Each pass takes one -action switch. Deleting it at the end of the pass is what
                // lets HasSwitch move on to the next one instead of finding the same switch again.
                while (cmdLine.HasSwitch("action"))
                {
                    var cmdLineItem = Utils.ScriptItem.FromCmdLineItem(cmdLine.GetSwitch("action"));
                    if (cmdLineItem != null)
                    {
                        // The first parameter of the switch is the action name, e.g. addemptypage.
                        // A failed add only logs a warning, so the remaining switches are still
                        // parsed.
                        string name = cmdLine.GetParams("action", 0);
                        var rc = TryAddAction(name, cmdLineItem, cmdLineWarning);
                        if (rc != Utils.RC.Success)
                            log2.Warning("Add action \"" + name + "\" failed: " + rc.GetDescription() + "\n");
                        cmdLine.DeleteSwitch(cmdLineItem);
                    }
                }

                // Reached when no switch was given or every one failed to parse. Usage is printed
                // before the error.
                if (actions.IsNullOrEmpty())
                {
                    WriteUsage();
                    log2.Error("There is no action switch. Use -action switch to set " + appName + " action.\n");
                    return Utils.RC.BadCmdLine;
                }

                log2.Info2(appName + " started. Source file: \"" + srcFilepath.ShortenPathUsingMacros() + "\"");
                DisplayUnknownSwitches();

                // Only the first Break action in the list is used. When one exists it runs alone
                // and its code is returned, so no other action runs and InitTPP is never called.
                var bra = actions.Find(x => x.type == Action.Type.Break) as BreakAction;
                if (bra != null)
                    return bra.Run();

                // InitTPP must succeed before the non-break actions run, since they call the
                // conversion methods of core. Its failure code is returned as is.
                var rc_ = Utils.RC.Failure;
                if ((rc_ = InitTPP("ef")) != Utils.RC.Success)
                    return rc_;

                rc_ = Utils.RC.Success;
                // Actions run in command-line order. The loop stops at the first code other than
                // Success and returns it, so later actions are skipped.
                foreach (var item in actions)
                {
                    // A failed action leaves srcFilepath unchanged. After a success the next line
                    // reloads it from the options ini file, keeping the current path when FromFile
                    // yields null or GetString falls back to its default.
                    if ((rc_ = item.Run()) != Utils.RC.Success)
                        break;
                    // the next action takes the document this one made (countnumberofcopies renames it)
                    srcFilepath = Utils.IniFile.FromFile(options.Ini)?.GetString("Result", "Filepath", srcFilepath) ?? srcFilepath;
                }

                return rc_;
            }
            #endregion

            #region Usage
            /// <summary>
            /// Prints the switch syntax, then one block per action type built from a fresh instance
            /// of each, listing the parameters that type declares, then the common options.
            /// </summary>
            public override void WriteUsage()
            {
                con.Print("Usage : " + appName + " -<switch1> [param1:value paramN:value] -<switchN> [parameters]\n\n");
                con.Highlight("<Switches>\n\n");
                con.Print("-action  : you need to set an action from the list (addemptypage, break)\n");
                con.Print("-options : common options with parameters. Is empty by default\n");
                
                con.Highlight("\n-action\n");
                // Each entry is a newly created action, used only for its Name and its declared
                // parameters.
                foreach (var loadingSetting in Action.GetFullListOfLoadingSettings(this))
                {
                    con.Print(ConsoleColor.White, "    " + loadingSetting.Name);
                    con.Print(loadingSetting.IsParamsEmpty() ? ", no parameters\n" : ", parameters:\n");
                    con.Print(loadingSetting.GetUsage());
                    con.Print("\n");
                }

                con.Highlight("<Common options>\n\n");
                con.Print(ConsoleColor.White, "    " + options.Name);
                con.Print(", parameters:\n");
                con.Print(options.GetUsage());
                con.Print("\n");
                con.Print("\n");
            }
            #endregion

            #region Helpers
            /// <summary>
            /// Maps an action name onto Action.Type and builds the action from the switch
            /// parameters. Returns Success only when the name parses, TryCreate has a class for it
            /// and FromScriptItem accepts the parameters.
            /// </summary>
            Utils.RC TryAddAction(string name, Utils.ScriptItem scriptItem, StringBuilder cmdLineWarning)
            {
                Action.Type type = Action.Type.Unknown;
                // Matching ignores case, so Break and break both work. Enum.TryParse also accepts
                // numeric text, e.g. 2 parses as Break. Names such as unknown, or numbers with no
                // class, end with TryCreate returning null and the method returning BadCmdLine.
                if (Enum.TryParse(name, true, out type) == false)
                {
                    log2.Error("Unknown action: " + name);
                    return Utils.RC.BadCmdLine;
                }

                var action = Action.TryCreate(this, type);
                // cmdLineWarning is handed on to FromScriptItem. An action whose parameters are
                // rejected is not kept and yields BadCmdLine.
                if (action != null && action.FromScriptItem(scriptItem, true, cmdLineWarning))
                {
                    actions.Add(action);
                    return Utils.RC.Success;
                }
                return Utils.RC.BadCmdLine;
            }
            #endregion
        }

        public class OptionsEx : Options
        {
            public OptionsEx()
            {
                Init();
            }
        }

        /// <summary>
        /// Base of every action. Each subclass declares its parameters in its constructor, exposes
        /// them through typed properties and implements Run. In this code instances are created
        /// only in TryCreate, which also sets the shared core.
        /// </summary>
        public abstract class Action : Utils.Scriptable
        {
            /// <summary>
            /// Names are matched against the -action parameter ignoring case. Unknown has no class,
            /// and TryCreate returns null for it.
            /// </summary>
            public enum Type
            {
                AddEmptyPage,
                InsertFile,
                Break,
                Pdf2Cmyk,
                AppendFile,
                CountNumberOfCopies,
                FileList,
                SplitByBarcode,
                SplitByKeyword,
                Unknown = -1
            }

            /// <summary>
            /// MainLogic searches this field for Type.Break to decide whether a break action runs
            /// alone.
            /// </summary>
            public Type type;
            /// <summary>
            /// Static, so every action instance reads the same core. Each TryCreate call overwrites
            /// it with the instance passed in.
            /// </summary>
            protected static ExtraFeature core;

            /// <summary>
            /// Success lets the chain continue. Any other code stops MainLogic and becomes the exit
            /// code.
            /// </summary>
            internal abstract Utils.RC Run();

            /// <summary>
            /// Builds one instance for each Type value, skipping the values TryCreate returns null
            /// for, such as Unknown. WriteUsage uses the list to print each action's parameters.
            /// </summary>
            public static List<Action> GetFullListOfLoadingSettings(ExtraFeature core)
            {
                var loadingSettings = new List<Action>();
                foreach (int enumItem in Enum.GetValues(typeof(Type)))
                {
                    Type type = (Type)enumItem;
                    Action loadingSetting = TryCreate(core, type);
                    if (loadingSetting != null)
                        loadingSettings.Add(loadingSetting);
                }
                return loadingSettings;
            }

            /// <summary>
            /// Sets the shared core before building, so the new action can use it in Run. Returns
            /// null for Unknown and for any value without a case here.
            /// </summary>
            public static Action TryCreate(ExtraFeature core, Type type)
            {
                Action.core = core;
                switch (type)
                {
                    case Type.AddEmptyPage:  return new AddEmptyPageAction();
                    case Type.InsertFile:  return new InsertFileAction();
                    case Type.AppendFile: return new AppendFileAction();
                    case Type.Break:  return new BreakAction();
                    case Type.Pdf2Cmyk: return new Pdf2CmykAction();
                    case Type.CountNumberOfCopies: return new CountNumberOfCopiesAction();
                    case Type.FileList: return new FileListAction();
                    case Type.SplitByBarcode: return new SplitByBarcodeAction();
                    case Type.SplitByKeyword: return new SplitByKeywordAction();
                }
                return null;
            }
        }

        /// <summary>
        /// Inserts blank pages into the source PDF by converting it with an edit operation that
        /// names the insert position. It then replaces the source file with the converted result.
        /// </summary>
        public class AddEmptyPageAction : Action
        {
            public override string Name { get; protected set; } = "addemptypage";

            public AddEmptyPageAction()
            {
                type = Type.AddEmptyPage;
                // insert_at defaults to -1. Its value becomes the key of the pagesToInsert entry
                // below, e.g. insert_at:3 gives the key "3".
                AddInt("insert_at", -1, "insert empty page at index, -1 means after last page, default: ~?" + (-1) + "~!");
            }

            public int InsertAt { get { return GetInt("insert_at"); } }

            internal override Utils.RC Run()
            {
                // The edit operations go into a separate ini that ConvertFile receives as its last
                // argument. The section name comes from MakeSectionName with index 0.
                var editOperationsIni = new Utils.IniFile();
                new TaskProcessor.Communicator.Tp_InsertBlankPages()
                {
                    pagesToInsert = { [InsertAt.ToString()] = new List<TaskProcessor.Communicator.Tp_InsertBlankPages.PageToInsert>()
                    {
                        new TaskProcessor.Communicator.Tp_InsertBlankPages.PageToInsert()
                        {
                            existingPageIndex = -1
                        }
                    }},
                }.Set(editOperationsIni, TaskProcessor.Communicator.EditOperationsHelper.MakeSectionName(0, Utils.ProcId.Arbitrary), ""); ;

                // Conversion output goes to tempFolder rather than next to the source, so the
                // source can be replaced afterwards.
                core.log2.Info2("Try add empty page(s)");
                // The insert instructions are passed in editOperationsIni, and the converter writes
                // its results into profile. Only the first result entry, F_0, is used afterwards.
                var rc = core.ConvertFile(new Utils.FileSource(core.srcFilepath), core.tempFolder, Utils.FileType.AdobePDF, out Utils.IniFile profile, editOperationsIni);
                if (rc != Utils.RC.Success)
                {
                    core.log2.Error2("Add empty page(s) failed: \"" + rc.GetDescription() + "\"");
                    return rc;
                }

                // A null F_0 means the converter listed no output file, which is reported as
                // ProfileNotFound.
                var cvFilename = profile.GetString("Result", "F_0");
                if (cvFilename == null)
                {
                    core.log2.Error2("Converted file list is empty");
                    return Utils.RC.ProfileNotFound;
                }

                core.log2.Ok2("Empty page(s) succesfully added");
                // The result keeps the converted file's own name but moves to the source folder.
                // The final path can therefore differ from srcFilepath, and it is passed on
                // through Result/Filepath.
                var cvFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(core.srcFilepath), Utils.LongPath.GetFileName(cvFilename));

                #region Footnote

                //we want to overwrite the file but there is no simple method for this in the .net clr
                //so to overwrite the output file we use delete + copy
                if (!core.srcFilepath.DeleteFile_Logged(core.log2) ||
                    !cvFilename.CopyFile_Logged(cvFilepath, Utils.FSExtensions.CopyFileMode.overwrite, log2: core.log2) ||
                    !cvFilename.DeleteFile_Logged(core.log2))
                {
                    // Reached when any of the three steps fails. Because of the || chain, the
                    // steps after the first failing one are not attempted.
                    core.log2.Error2("Unable to replace file");
                    return Utils.RC.CopyFileFailed;
                }

                #endregion

                // The Result section gives MainLogic the return code and the path of the new file,
                // which becomes srcFilepath for the next action.
                var iniFile = new Utils.IniFile();
                iniFile.SetInt("Result", "Retcode", (int)rc);
                iniFile.SetString("Result", "Filepath", cvFilepath);
                iniFile.SaveToFile(core.options.Ini);

                core.log2.Ok2(core.appName + " done");
                return rc;
            }
        }

        /// <summary>
        /// Combines another file into the source PDF at a page position. It converts that file to
        /// PDF with S_Pdf set to combine it with a copy of the source, then replaces the source
        /// with the result.
        /// </summary>
        public class InsertFileAction : Action
        {
            public override string Name { get; protected set; } = "insertfile";

            public InsertFileAction()
            {
                type = Type.InsertFile;
                AddString("file", "", "filepath");
                // insert_at defaults to -1, which Run logs as an append rather than an insertion.
                AddInt("insert_at", -1, "insert empty page at index, -1 means after last page, default: ~?" + (-1) + "~!");
            }

            public string File { get { return GetString("file"); } }
            public int InsertAt { get { return GetInt("insert_at"); } }

            internal override Utils.RC Run()
            {
                // The copy goes into tempFolder under the source's own name, overwriting any
                // earlier copy. CombineFile below names it by file name only, and the conversion
                // also writes into tempFolder.
                var srcFilename = Utils.LongPath.GetFileName(core.srcFilepath);

                if (!core.srcFilepath.CopyFile(Utils.LongPath.Combine(core.tempFolder, srcFilename), Utils.FSExtensions.CopyFileMode.overwrite))
                {
                    core.log2.Error2("Copy file \"" + core.srcFilepath + "\" to folder \"" + core.tempFolder + "\" failed");
                    return Utils.RC.CopyFileFailed;
                }

                var insertingFile = File;
                // Unlike S_Text in SplitByKeywordAction, these S_Pdf values are left set on core
                // when Run returns.
                core.S_Pdf.CombineFile = srcFilename;
                core.S_Pdf.MultipageType = Utils.MultipageType.OnePDF;
                core.S_Pdf.InsertTo = InsertAt;

                if (core.S_Pdf.InsertTo == -1)
                    core.log2.Info2("Try append file \"" + insertingFile + "\"");
                else
                    core.log2.Info2($"Try insert file \"{insertingFile}\" at position: {core.S_Pdf.InsertTo}");

                // The file being inserted is the conversion input, with no edit operations. The
                // result name is then read from F_0, as in AddEmptyPageAction.
                var rc = core.ConvertFile(new Utils.FileSource(insertingFile), core.tempFolder, Utils.FileType.AdobePDF, out Utils.IniFile profile, null);
                if (rc != Utils.RC.Success)
                {
                    core.log2.Error2("Insert file failed: \"" + rc.GetDescription() + "\"");
                    return rc;
                }

                var cvFilename = profile.GetString("Result", "F_0");
                if (cvFilename == null)
                {
                    core.log2.Error2("Converted file list is empty");
                    return Utils.RC.ProfileNotFound;
                }

                core.log2.Ok2("File succesfully inserted");
                // As in AddEmptyPageAction, the result moves into the source folder under the
                // converted name, and that path goes to Result/Filepath.
                var cvFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(core.srcFilepath), Utils.LongPath.GetFileName(cvFilename));

                #region Footnote

                //we want to overwrite the file but there is no simple method for this in the .net clr
                //so to overwrite the output file we use delete + copy
                if (!core.srcFilepath.DeleteFile_Logged(core.log2) ||
                    !cvFilename.CopyFile_Logged(cvFilepath, Utils.FSExtensions.CopyFileMode.overwrite, log2: core.log2) ||
                    !cvFilename.DeleteFile_Logged(core.log2))
                {
                    core.log2.Error2("Unable to replace file");
                    return Utils.RC.CopyFileFailed;
                }

                #endregion

                var iniFile = new Utils.IniFile();
                iniFile.SetInt("Result", "Retcode", (int)rc);
                iniFile.SetString("Result", "Filepath", cvFilepath);
                iniFile.SaveToFile(core.options.Ini);

                core.log2.Ok2(core.appName + " done");
                return rc;
            }
        }

        /// <summary>
        /// Appends one PDF to another through AppendPDFToPDFViaAcrobat. The outfolder and file
        /// parameters decide which file is appended where, and the output path is recorded for the
        /// next action.
        /// </summary>
        public class AppendFileAction : Action
        {
            public override string Name { get; protected set; } = "appendfile";

            public AppendFileAction()
            {
                type = Type.AppendFile;
                AddString("outfolder", "", "output folder for combined PDFs");
                AddString("file", "", "PDF file for append");
                AddString("helper", "", "engine for combine");
            }

            public string OutFolder { get { return GetString("outfolder"); } }
            public string File { get { return GetString("file"); } }
            public string Helper { get { return GetString("helper"); } }

            internal override Utils.RC Run()
            {
                // Any non-empty demoText stops the action with DemoIssueObtained before any file
                // is touched.
                if (!core.demoText.IsNullOrEmpty())
                {
                    core.log2.Warning2("This functionality works only in trial and commercial versions");
                    return Utils.RC.DemoIssueObtained;
                }

                string outFilepath = null;
                // True only when outfolder is set and file is empty. When both are set, file wins
                // and outfolder is not used.
                bool appendFileToSourceFileFolder = !OutFolder.IsNullOrEmpty() && File.IsNullOrEmpty();
                Utils.RC rc;

                if (appendFileToSourceFileFolder)
                {
                    core.log2.Info2("Try append file \"" + core.srcFilepath + "\" to folder \"" + OutFolder + "\"");
                    // Here the source is the first argument and OutFolder the second, and the flag
                    // passed on is true.
                    rc = core.AppendPDFToPDFViaAcrobat(core.srcFilepath, OutFolder, "all", appendFileToSourceFileFolder, null, ref outFilepath);
                }
                else
                {
                    core.log2.Info2("Try append file \"" + File + "\" to \"" + core.srcFilepath + "\"");
                    // Here File is appended to the source, and the flag passed on is false. In
                    // both branches the callee fills outFilepath through ref, and that path is
                    // logged and stored below.
                    rc = core.AppendPDFToPDFViaAcrobat(File, core.srcFilepath, "all", appendFileToSourceFileFolder, null, ref outFilepath);
                }

                if (rc != Utils.RC.Success)
                {
                    core.log2.Error2("Append file failed: \"" + rc.GetDescription() + "\"");
                    return rc;
                }

                core.log2.Ok2("File successfully appended to \"" + outFilepath + "\"");

                // Unlike the other PDF actions, this one deletes no source file. Result/Filepath
                // points the next action at outFilepath.
                var iniFile = new Utils.IniFile();
                iniFile.SetInt("Result", "Retcode", (int)rc);
                iniFile.SetString("Result", "Filepath", outFilepath);
                iniFile.SaveToFile(core.options.Ini);

                core.log2.Ok2(core.appName + " done");
                return rc;
            }
        }

        /// <summary>
        /// Writes a Result section whose flag either ends the action chain or cancels the current
        /// document, optionally only when core.ini reports a queue. When listed, it runs alone,
        /// since MainLogic returns its code directly.
        /// </summary>
        public class BreakAction : Action
        {
            public override string Name { get; protected set; } = "break";

            public enum Subj
            {
                ActionsChain,
                Job
            }

            public enum Cond
            {
                Alwais,
                IfQueueExists
            }

            public BreakAction()
            {
                type = Type.Break;
                // Choice parameters map each text value onto an enum number, e.g. subject:job
                // gives Subj.Job. The defaults are actions_chain and always.
                AddChoice("subject", new List<Tuple<string, int>> { new Tuple<string, int>("actions_chain", (int)Subj.ActionsChain), new Tuple<string, int>("job", (int)Subj.Job) }, (int)Subj.ActionsChain, "break subject (~?actions_chain~!, job)");
                AddChoice("condition", new List<Tuple<string, int>> { new Tuple<string, int>("always", (int)Cond.Alwais), new Tuple<string, int>( "if_queue_exists", (int)Cond.IfQueueExists) }, (int)Cond.Alwais, "break condition (~?always~!, if_queue_exists)");
            }

            public Subj Subject { get { return (Subj)GetInt("subject"); } }
            public Cond Condition { get { return (Cond)GetInt("condition"); } }

            internal override Utils.RC Run()
            {
                var breakAllowed = true;
                // With if_queue_exists, a false General/HasQueue cancels the break. The Result
                // section is still written, with Retcode 0 and no flag.
                if (Condition == Cond.IfQueueExists && !core.ini.GetBool("General", "HasQueue"))
                {
                    breakAllowed = false;
                    core.log2.Info2("Break: break cancelled due to DocumentQueue is empty");
                }

                var iniFile = new Utils.IniFile();
                iniFile.SetInt("Result", "Retcode", 0);
                if (breakAllowed)
                {
                    // Only one of the two flags is set: BreakActionsChain for subject
                    // actions_chain, CancelCurrentDocument for job.
                    if (Subject == Subj.ActionsChain)
                    {
                        iniFile.SetBool("Result", "BreakActionsChain", true);
                        core.log2.Info2("Break: BreakActionsChain mode");
                    }
                    else
                    {
                        iniFile.SetBool("Result", "CancelCurrentDocument", true);
                        core.log2.Info2("Break: CancelCurrentDocument mode");
                    }
                }
                iniFile.SaveToFile(core.options.Ini);

                core.log2.Ok2(core.appName + " done");
                // Always returns Success, whether or not the break was allowed. No Filepath entry
                // is written.
                return Utils.RC.Success;
            }
        }

        /// <summary>
        /// Rasterises the source PDF into a CMYK TIFF or JPEG through Convert2CMYK. It then
        /// replaces the source PDF with that image in the source folder.
        /// </summary>
        public class Pdf2CmykAction : Action
        {
            private string To { get { return GetString("to"); } }
            private string PageRange { get { return GetString("pages"); } }
            private bool SaveAlpha { get { return GetBool("alpha"); } }
            private int Resolution { get { return GetInt("res"); } }
            private string ExternalIccProfile { get { return GetString("icc"); } }
            private bool UseGhostScript { get { return GetBool("ghostscript"); } }

            public override string Name { get; protected set; } = "pdf2cmyk";

            public Pdf2CmykAction()
            {
                // The to value is lowercased and used as the output extension as given, so to:JPG
                // writes a .jpg file and to:jpeg a .jpeg file.
                AddString("to", "tiff", "image format tiff or jpeg, for example to:jpeg, default (~?tiff~!)");
                AddString("pages", "all", "page range, for example \"1,3,5-12\", default (~?all~!)");
                AddBool("alpha", false, "save alpha channel, default ~?no~!");
                AddInt("res", 300, $"rasterization resolution (72 - 4096), default(~?{300}~!)");
                AddString("icc", "", "ICC profile file path, for example icc:\"c:\\my folder\\CMYK.icc\"");
                AddBool("ghostscript", false, "use GhostScript for conversion, default ~?no~!");
            }

            internal override Utils.RC Run()
            {
                var rc = Utils.RC.Failure;
                Utils.FileType srcFiletype = default(Utils.FileType);

                try
                {
                    #region PreCheck

                    // GetFileType fills srcFiletype through ref. Anything other than AdobePDF ends
                    // the action with ProfileMismatch before any file is written.
                    new Utils.FilesInfo().GetFileType(core.srcFilepath, ref srcFiletype, false);
                    if (srcFiletype != Utils.FileType.AdobePDF)
                    {
                        core.log2.Error2("Only PDF format is possible as source file");
                        return Utils.RC.ProfileMismatch;
                    }

                    #region footnote
                    var outExtensionLow = To.ToLowerInvariant();
                    // Four spellings are accepted in any case: jpeg, jpg, tiff and tif. Anything
                    // else is ProfileMismatch.
                    if (outExtensionLow != "jpeg" && outExtensionLow != "jpg" &&
                        outExtensionLow != "tiff" && outExtensionLow != "tif")
                    {
                        core.log2.Error2("Only TIFF or JPEG can be used for conversion from PDF");
                        return Utils.RC.ProfileMismatch;
                    }
                    #endregion
                    #endregion

                    var srcName = Utils.LongPath.GetFileName(core.srcFilepath);
                    // Output goes to a pdf2cmyk subfolder of tempFolder. If that folder cannot be
                    // created, the action ends with CreateOutputFolderFailed.
                    var outFolder = Utils.LongPath.Combine(core.tempFolder, "pdf2cmyk");
                    if (!Utils.FSExtensions.CreateFolder(outFolder))
                    {
                        core.log2.Error2("Can't create output folder \"" + outFolder + "\"");
                        return Utils.RC.CreateOutputFolderFailed;
                    }

                    // The output keeps the source's base name with the new extension, e.g.
                    // report.pdf with to:tif becomes report.tif.
                    var outFilepath = Utils.LongPath.Combine(outFolder, Utils.LongPath.GetFileNameWithoutExtension(core.srcFilepath) + "." + outExtensionLow);

                    #region Profile
                    // General/Timeout carries two minute values, the response timeout followed by
                    // the task processing timeout, e.g. 2 and 30 for timeouts of 2 and 30 minutes.
                    var profile = new Utils.IniFile();
                    profile.SetFloats(sec: "General", key: "Timeout",
                        values: new[] { (decimal)core.responseTimeout.TotalMinutes, (decimal)core.taskProcessingTimeout.TotalMinutes });
                    #endregion

                    rc = core.Convert2CMYK(core.srcFilepath, outFilepath, PageRange, Resolution, SaveAlpha, ExternalIccProfile, UseGhostScript, profile);
                    if (rc != Utils.RC.Success)
                    {
                        core.log2.Error2("Convert to CMYK failed: \"" + rc.GetDescription() + "\"");
                        return rc;
                    }

                    core.log2.Ok2("File successfully converted to CMYK");

                    // The image lands in the source folder under its own name. The source PDF is
                    // removed, and the path passed on is the image's.
                    var destPdfFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(core.srcFilepath), Utils.LongPath.GetFileName(outFilepath));

                    #region Footnote

                    //we want to overwrite the file but there is no simple method for this in the .net clr
                    //so to overwrite the output file we use delete + copy
                    if (!core.srcFilepath.DeleteFile_Logged(core.log2) ||
                        !outFilepath.CopyFile_Logged(destPdfFilepath, Utils.FSExtensions.CopyFileMode.overwrite, log2: core.log2) ||
                        !outFilepath.DeleteFile_Logged(core.log2))
                    {
                        core.log2.Error2("Unable to replace file");
                        return Utils.RC.CopyFileFailed;
                    }

                    #endregion

                    var iniFile = new Utils.IniFile();
                    iniFile.SetInt("Result", "Retcode", (int)rc);
                    iniFile.SetString("Result", "Filepath", destPdfFilepath);
                    iniFile.SaveToFile(core.options.Ini);

                    core.log2.Ok2(core.appName + " done");

                }
                catch (Exception ex)
                {
                    // An exception is logged in full, and rc is returned as it stands: Failure if
                    // it happened before Convert2CMYK returned, otherwise the code Convert2CMYK
                    // gave.
                    core.log2.Error(ex.ToString());
                }

                return rc;
            }
        }

        /// <summary>
        /// Rewrites a copies value of the form totalxper in the source file name into total divided
        /// by per, renaming the file in its own folder.
        /// </summary>
        public class CountNumberOfCopiesAction : Action
        {
            public override string Name { get; protected set; } = "countnumberofcopies";

            public CountNumberOfCopiesAction()
            {
            }

            internal override Utils.RC Run()
            {
                Utils.RC rc = Utils.RC.Failure;

                try
                {
                    // The name is lowercased before use, so the renamed file also carries a
                    // lowercase name.
                    var inFilename = Utils.LongPath.GetFileName(core.srcFilepath).ToLower();
                    var argsFromFileName = new Utils.ArgsFromFileNameHelper();
                    // A name the helper cannot parse, a missing or blank copies value, or a value
                    // without x all return Success and leave the file as it is, so the chain
                    // continues.
                    if (!argsFromFileName.TryGetFromFilepath(core.srcFilepath))
                    {
                        core.log2.Warning2("Can't parse filename: \"" + inFilename + "\"");
                        return Utils.RC.Success;
                    }

                    string numberOfCopies;
                    if (!argsFromFileName.TryGetNameValue("copies", out numberOfCopies) || string.IsNullOrWhiteSpace(numberOfCopies))
                    {
                        core.log2.Warning2("switch -copies invalid or not found: \"" + inFilename + "\"");
                        return Utils.RC.Success;
                    }

                    // The check is case-sensitive, so 10X3 counts as a regular value.
                    if (!numberOfCopies.Contains("x"))
                    {
                        core.log2.Warning2("Regular -copies switch found: \"" + inFilename + "\"");
                        return Utils.RC.Success;
                    }

                    // Splitting on x drops empty parts, so 10x3 and 10xx3 both give the two parts
                    // 10 and 3. Values such as 3x or x3 give one part and fail the count check.
                    var copiesArray = numberOfCopies.Split(new[] { 'x' }, StringSplitOptions.RemoveEmptyEntries);
                    int totalCopies = 0;
                    int numberPerPage = 0;
                    // Both numbers must be at least 1, and the total at least the per-page count.
                    // For example, 2x5 is rejected with BadCmdLine, which stops the chain.
                    if (copiesArray.Length != 2 ||
                        !int.TryParse(copiesArray[0], out totalCopies) || totalCopies < 1 ||
                        !int.TryParse(copiesArray[1], out numberPerPage) || numberPerPage < 1 ||
                        totalCopies < numberPerPage)
                    {
                        core.log2.Error2("Invalid -copies switch: \"" + inFilename + "\"");
                        return Utils.RC.BadCmdLine;
                    }
                    core.log2.Info2($"Total copies: {totalCopies}, per page: {numberPerPage}");

                    // Integer division discards the remainder: 10x3 gives 3, and 12x4 gives 3.
                    int copies = totalCopies / numberPerPage;

                    // Only the text -copies= followed by the original value is replaced, e.g.
                    // name-copies=10x3.pdf becomes name-copies=3.pdf. The rename overwrites any
                    // existing file of that name.
                    var outFilename = inFilename.Replace("-copies=" + numberOfCopies, $"-copies={copies}");
                    var outFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(core.srcFilepath), outFilename);

                    if (!Utils.FSExtensions.RenameFile_Logged(core.srcFilepath, outFilepath, Utils.ExistingFileMode.Overwrite, core.log2))
                    {
                        core.log2.Error2("Unable to rename file: \"" + core.srcFilepath + "\" -> \"" + outFilepath + "\"");
                        return Utils.RC.CopyFileFailed;
                    }
                    core.log2.Ok2("File \"" + inFilename + "\" renamed to \"" + outFilename + "\" successfully");

                    rc = Utils.RC.Success;

                    var iniFile = new Utils.IniFile();
                    iniFile.SetInt("Result", "Retcode", (int)rc);
                    iniFile.SetString("Result", "Filepath", outFilepath);
                    iniFile.SaveToFile(core.options.Ini);

                    core.log2.Ok2(core.appName + " done");
                }
                catch (Exception ex)
                {
                    // Exceptions are logged, and rc is returned as it stands: Failure unless the
                    // rename already succeeded.
                    core.log2.Error(ex.ToString());
                }

                return rc;
            }
        }

        /// <summary>
        /// Reads the source as a text list of file paths and copies each listed file into a hot
        /// folder, reporting how many copies succeeded.
        /// </summary>
        public class FileListAction : Action
        {
            public override string Name { get; protected set; } = "filelist";

            public FileListAction()
            {
                type = Type.FileList;
                AddString("hotfolder", "", "hot folder for processing files");
            }

            public string HotFolder { get { return GetString("hotfolder"); } }

            internal override Utils.RC Run()
            {
                core.log2.Info2("Trying to read file-list \"" + core.srcFilepath + "\" and then copy files to \"" + HotFolder + "\"");

                // An empty hotfolder parameter falls back to core.hotFolder. The folder is created
                // when it is missing.
                var useHotFolder = HotFolder;
                if (useHotFolder.IsNullOrEmpty())
                {
                    core.log2.Info2("Hot folder is not explicitly set, current hot folder is selected");
                    useHotFolder = core.hotFolder;
                }

                if (!useHotFolder.FolderExists() && !useHotFolder.CreateFolder_Logged(core.log2))
                {
                    core.log2.Error2("Invalid hot folder name: \"" + useHotFolder);
                    return Utils.RC.CreateFolderFailed;
                }

                List<string> filesToCopy = null;
                try
                {
                    // The encoding is detected from the file first. Blank and whitespace-only
                    // lines are dropped, so a list holding only blank lines counts as empty.
                    filesToCopy = Utils.LongFile.ReadAllLines(core.srcFilepath, Utils.DetectTextEncoding.GetFileEncoding(core.srcFilepath)).Where(line => !String.IsNullOrWhiteSpace(line)).ToList();
                    if (filesToCopy.IsNullOrEmpty())
                    {
                        core.log2.Error2("File-list is empty");
                        return Utils.RC.ProfileNotFound;
                    }
                }
                catch (Exception ex)
                {
                    core.log2.Error2($"Read file-list failed: {ex}");
                    return Utils.RC.ReadFileFailed;
                }

                int copies = 0;
                foreach (string line in filesToCopy)
                {
                    // Surrounding double quotes are stripped from each line. Each file keeps only
                    // its own name in the hot folder, so two listed files with the same name
                    // overwrite each other and the later one wins.
                    var fileToCopy = line.TrimStart('"').TrimEnd('"');
                    var toFilepath = Utils.LongPath.Combine(useHotFolder, Utils.LongPath.GetFileName(fileToCopy));
                    if (fileToCopy.CopyFile_Logged(toFilepath, Utils.FSExtensions.CopyFileMode.overwrite, log2: core.log2))
                        copies++;
                }

                // If no file was copied, the result is CopyFileFailed. If only some were, e.g. 3
                // of 5, a warning is logged and the result is GeneralError, which still writes the
                // Result section but stops the chain.
                if (copies == 0)
                {
                    core.log2.Error2("No files were copied");
                    return Utils.RC.CopyFileFailed;
                }
                if (copies == filesToCopy.Count)
                    core.log2.Ok2($"Read file-list completed successfully, {filesToCopy.Count} file(s) copied");
                else
                    core.log2.Warning2($"Read file-list completed successfully, only {copies} of {filesToCopy.Count} files were copied");

                var rc = copies == filesToCopy.Count ? Utils.RC.Success : Utils.RC.GeneralError;

                // Only Retcode is written; no Filepath entry is set here.
                var iniFile = new Utils.IniFile();
                iniFile.SetInt("Result", "Retcode", (int)rc);
                iniFile.SaveToFile(core.options.Ini);

                core.log2.Ok2(core.appName + " done");
                return rc;
            }
        }

        /// <summary>
        /// Finds the pages that carry barcodes and writes each run of pages between them to
        /// OutFolder as a separate PDF, leaving the barcode pages out.
        /// </summary>
        public class SplitByBarcodeAction : Action
        {
            public override string Name { get; protected set; } = "splitbybarcode";

            public SplitByBarcodeAction()
            {
                type = Type.SplitByBarcode;
                AddString("outfolder", "", "output folder for splitted PDFs");
                AddString("barcodes", "", "comma-separated allowed barcode types (e.g., \"CODE_39,QR_CODE\"), or an empty value for all barcode types");
            }

            public string OutFolder { get { return GetString("outfolder"); } }
            public string Barcodes { get { return GetString("barcodes"); } }

            internal override Utils.RC Run()
            {
                // An empty outfolder is rejected before any other work.
                if (OutFolder.IsNullOrEmpty())
                {
                    core.log2.Error2("Invalid output folder");
                    return Utils.RC.CreateOutputFolderFailed;
                }

                core.log2.Info2("Get a list of allowed barcodes");
                List<int> allowedBarcodes = null;
                // Each comma-separated token must parse, ignoring case, as a BarcodeFormat name,
                // and one unknown token ends the action with BadCmdLine. An empty value leaves
                // allowedBarcodes null, and that null is passed on when all types are allowed.
                if (Barcodes != null && !Barcodes.IsNullOrWhiteSpace())
                {
                    foreach (var input in Barcodes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Utils.BarcodeFormat outFormat = Utils.BarcodeFormat.Unknown;
                        if (Enum.TryParse(input, true, out outFormat))
                        {
                            core.log2.Info2("\tBarcode detected: \"" + input + "\"");
                            if (allowedBarcodes == null)
                                allowedBarcodes = new List<int>();
                            allowedBarcodes.Add((int)outFormat);
                        }
                        else
                        {
                            core.log2.Error2("Unknown barcode id: \"" + input + "\"");
                            return Utils.RC.BadCmdLine;
                        }
                    }
                }
                else
                {
                    core.log2.Info2("All barcodes are allowed");
                }

                core.log2.Info2("Trying to split \"" + core.srcFilepath + "\" by barcodes");

                core.log2.Info2("Try get page with barcodes");
                Utils.RC rc;
                List<Tuple<int/*pageNumber*/, List<string>/*barcodeValues*/>> pagesWithBarcode;
                int numberOfPages;
                // The code treats the page numbers in pagesWithBarcode as 1-based, subtracting one
                // to get indexes. numberOfPages is the page total.
                if ((rc = core.GetPagesWithBarcodes(core.srcFilepath, null, "all", allowedBarcodes, null, out pagesWithBarcode, out numberOfPages)) != Utils.RC.Success)
                {
                    core.log2.Error2("GetPagesWithBarcodes rc: " + rc.GetDescription());
                    return rc;
                }

                // If no page has a barcode, the result is NothingFound rather than one file
                // holding the whole document.
                if (pagesWithBarcode.IsNullOrEmpty())
                {
                    core.log2.Error2("No pages with barcodes found");
                    return Utils.RC.NothingFound;
                }
                core.log2.Ok2($"{pagesWithBarcode.Count}");

                foreach (var pp in pagesWithBarcode)
                    core.log2.Ok2($"{pp.Item1} {string.Concat(pp.Item2.Select(value => value + ","))}");
                core.con.Print("\n");

                // Each range is a comma list of page numbers, one per run of pages without a
                // barcode.
                var pageRangesWithoutBarcode = new List<string>();

                int pageCounter = 0;
                // Trace for 7 pages with barcodes on pages 3 and 6, listed in ascending order: the
                // first pass collects 1,2 and moves pageCounter to 3, the second collects 4,5 and
                // moves it to 6, and the tail below adds 7. Adjacent barcode pages such as 3 and 4
                // give an empty run, which is skipped.
                for (int i = 0; i < pagesWithBarcode.Count; i++)
                {
                    int nextBarcodePage = pagesWithBarcode[i].Item1 - 1;

                    string range = null;
                    for (; pageCounter < nextBarcodePage; pageCounter++)
                    {
                        range += $"{pageCounter + 1},";
                    }
                    // pageCounter jumps past the barcode page, so that page is never put in any
                    // range.
                    pageCounter = nextBarcodePage + 1;

                    if (!range.IsNullOrEmpty())
                    {
                        range = range.TrimEnd(',');
                        pageRangesWithoutBarcode.Add(range);
                        core.log2.Details(range);
                    }
                }

                // Any pages after the last barcode page form the final range.
                if (pageCounter < numberOfPages)
                {
                    string range = "";
                    for (; pageCounter < numberOfPages; pageCounter++)
                    {
                        range += $"{pageCounter + 1},";
                    }

                    if (!range.IsNullOrEmpty())
                    {
                        range = range.TrimEnd(',');
                        pageRangesWithoutBarcode.Add(range);
                        core.log2.Details(range);
                    }
                }

                // This happens when every page carries a barcode.
                if (pageRangesWithoutBarcode.IsNullOrEmpty())
                {
                    core.log2.Error2("No pages without barcodes found");
                    return Utils.RC.NothingFound;
                }

                core.con.Print("\n");
                foreach (string range in pageRangesWithoutBarcode)
                {
                    // core.pageRange is shared state on core and still holds the last range after
                    // the loop. Each range gets its own conversion into OutFolder, and the first
                    // failure returns its code, leaving earlier outputs in place.
                    core.pageRange = range;
                    Utils.IniFile profile;
                    if ((rc = core.ConvertFile(new Utils.FileSource(core.srcFilepath, null, -1), OutFolder, Utils.FileType.AdobePDF, out profile, null)) != Utils.RC.Success)
                        return rc;
                }

                core.log2.Ok2("Done");
                return Utils.RC.Success;
            }
        }

        /// <summary>
        /// Converts the source to one text file per page and finds the pages whose text contains
        /// the keyword. It then writes the source to OutFolder as separate PDFs, each new range
        /// starting at a keyword page.
        /// </summary>
        public class SplitByKeywordAction : Action
        {
            public override string Name { get; protected set; } = "splitbykeyword";

            public SplitByKeywordAction()
            {
                type = Type.SplitByKeyword;
                AddString("outfolder", "", "output folder for splitted PDFs");
                AddString("keyword", "", "keyword for split");
            }

            public string OutFolder { get { return GetString("outfolder"); } }
            public string Keyword { get { return GetString("keyword"); } }

            internal override Utils.RC Run()
            {
                // Both outfolder and keyword are required and are checked before any conversion.
                if (OutFolder.IsNullOrEmpty())
                {
                    core.log2.Error2("Invalid output folder");
                    return Utils.RC.CreateOutputFolderFailed;
                }
                if (Keyword.IsNullOrEmpty())
                {
                    core.log2.Error2("Keyword missing");
                    return Utils.RC.BadCmdLine;
                }

                core.log2.Info2("Trying to split \"" + core.srcFilepath + "\" by keyword \"" + Keyword + "\"");


                // Per-page text output goes to a 2txt subfolder of tempFolder.
                var tmpFolder = Utils.LongPath.Combine(core.tempFolder, "2txt");
                if (!Utils.FSExtensions.CreateFolder(tmpFolder))
                {
                    core.log2.Error2("Can't create temp folder \"" + tmpFolder + "\"");
                    return Utils.RC.CreateOutputFolderFailed;
                }

                core.log2.Info2("Try splitting the file into text pages");
                Utils.RC rc;
                List<string> filesSplitByPages;
                if ((rc = ConvertFileToTextWithSplitPages(core.srcFilepath, tmpFolder, out filesSplitByPages)) != Utils.RC.Success)
                {
                    core.log2.Error2("ConvertFileToTextWithSplitPages rc: " + rc.GetDescription());
                    return rc;
                }

                if (filesSplitByPages.IsNullOrEmpty())
                {
                    core.log2.Error2("No pages with keyword found");
                    return Utils.RC.NothingFound;
                }
                core.log2.Ok2($"{filesSplitByPages.Count}");

                var pageRanges = new List<string>();
                int prev = 0, k = 0;
                // The i-th text file is treated as page i+1. Trace for 6 pages with the keyword on
                // pages 3 and 5: at i=2 the range 1-2 is added and prev becomes 2, at i=4 the
                // range 3-4 is added and prev becomes 4, and the tail below adds 5-6.
                for (int i = 0; i < filesSplitByPages.Count; i++)
                {
                    try
                    {
                        // The match ignores case and uses the invariant culture.
                        if (Utils.LongFile.ReadAllText(filesSplitByPages[i]).Contains(Keyword, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (i > 0) // edge case: first line is Keyword then output= empty pdf
                            {
                                var pageRange = $"{prev + 1}-{i}";
                                pageRanges.Add(pageRange);
                                core.log2.Info2($"Range{k++}: {pageRange}");
                            }

                            // prev holds the index of the last keyword page, which becomes the
                            // first page of the next range.
                            prev = i;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any read error ends the whole action with FileIOError. No PDF has been
                        // written at this point.
                        core.log2.Error2($"Read \"{filesSplitByPages[i]}\" failed: {ex}");
                        return Utils.RC.FileIOError;
                    }
                }

                // The pages from the last keyword page to the end form the final range. With no
                // keyword anywhere prev stays 0, and the range is 1-N, the whole document.
                if (prev <= filesSplitByPages.Count - 1)
                {
                    var pageRange = $"{prev + 1}-{filesSplitByPages.Count}";
                    pageRanges.Add(pageRange);
                    core.log2.Info2($"Range{k++}: {pageRange}");
                }

                if (pageRanges.IsNullOrEmpty())
                {
                    core.log2.Error2("No pages with keyword found");
                    return Utils.RC.NothingFound;
                }

                core.con.Print("\n");
                foreach (string range in pageRanges)
                {
                    // As in SplitByBarcodeAction, each range is put in core.pageRange and
                    // converted into OutFolder in its own call. The first failure returns its
                    // code.
                    core.pageRange = range;
                    Utils.IniFile profile;
                    if ((rc = core.ConvertFile(new Utils.FileSource(core.srcFilepath, null, -1), OutFolder, Utils.FileType.AdobePDF, out profile, null)) != Utils.RC.Success)
                        return rc;
                }

                core.log2.Ok2("Done");
                return Utils.RC.Success;
            }

            /// <summary>
            /// Converts a file to text with one output file per page and returns the result paths
            /// listed under the Result F_ entries. An empty list becomes ProfileNotFound, with
            /// files set to null.
            /// </summary>
            public Utils.RC ConvertFileToTextWithSplitPages(string filepath, string outputFolder, out List<string> files)
            {
                files = null;
                var oldMultipageType = core.S_Text.MultipageType;
                // The per-page mode is switched on only for this call. The old value is restored
                // right after ConvertFile, whether or not it succeeded, so other text conversions
                // keep their setting.
                core.S_Text.MultipageType = Utils.MultipageType.PerPage;

                Utils.RC rc;
                Utils.IniFile profile;
                rc = core.ConvertFile(new Utils.FileSource(filepath, null, -1), outputFolder, Utils.FileType.Text, out profile, null);
                core.S_Text.MultipageType = oldMultipageType;
                if (rc == Utils.RC.Success)
                {
                    files = profile.GetStringEntriesList("Result", "F_");
                    if (files.IsNullOrEmpty())
                    {
                        files = null;
                        rc = Utils.RC.ProfileNotFound;
                    }
                }

                return rc;
            }
        }
    }
}
