/*
 * Runs scripts through the TaskProcessor converter for the core. Setup uses the core's temp folder
 * and the "R_" prefix, and output goes to an in-memory XML log. AddLogToMainLog later attaches
 * that memory log as a sublog under a new record in core.log. The overrides pump window messages
 * while waiting, cancel when the core is terminating, log abnormal exits and ignore callback data.
 */
using System;
using System.IO;
using System.Windows;
using Utils;

namespace HotFolders
{
    public class Rule_TP : TaskProcessor.Communicator.Converter
    {
        public static Rule_TP CreateNewInst(Core core)
        {
            var inst = new Rule_TP(core);
            inst.ownerId = "FM-Rule_TP";
            // A failed Setup does not stop creation; the instance is still returned, and the error
            // is kept only in memLog.
            if (!inst.Setup(core.tempFolder, "R_", inst.memLog,
                out string sErr, false))
            {
                inst.memLog.Error(
                    (sErr.IsNullOrEmpty()) ? "TaskProc init failed" : sErr);
            }
            inst.DbgDumpScript(core.debugDumpScript);
            return inst;
        }

        private readonly Core core;
        private readonly Utils.XmlLogger memLog =
            new Utils.XmlLogger() { Loc = Utils.FileLogger.Location.CacheInMem };
        private Rule_TP(Core core)
        {
            this.core = core;
            string errOut, errOut2;
            // The empty path and both error outputs are ignored, because the logger is set to
            // cache in memory.
            memLog.Open("", out errOut, out errOut2);
        }

        public void AddLogToMainLog(string msg, string attr)
        {
            var topRec = core.log.NewRec(msg, attr);
            // When the memory log yields no bytes, the record is still written, without a sublog.
            var arr = memLog.GetRawStreamBytes();
            if (arr != null)
            {
                using (MemoryStream stream = new MemoryStream(arr))
                    topRec.AddSublogXml(stream);
            }
            topRec.Write();
        }

        public void AddErrorLogToMainLog(string msg) => AddLogToMainLog(msg, "e");
        public void AddWarningLogToMainLog(string msg) => AddLogToMainLog(msg, "w");

        override protected void OnWaitForTL() => Utils.Win32.AppProcessMessages();
        override protected bool IsCancelling() => core.IsTerminating();

        override protected void OnAbnormalExit(Utils.RC rc, string reason)
        {
            log.Error($"\nError on Rule_TP:\n{reason}");
        }

        /// <summary>
        /// Callback data is ignored.
        /// </summary>
        override protected void OnCallback(string clbData)
        {
        }
    }
}
