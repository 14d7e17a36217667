/*
 * Creates a COM automation server from a ProgID, activates it, then turns off its visibility,
 * alerts, prompts and add-ins, with some settings gated by the server's major version. A creation
 * failure returns Failed_Exception, while errors during configuration are only logged.
 */
namespace CaldaZa {
   using System;
   using Utils;

   internal partial class WordHelper : CPrintingBase {
      private RC CreateCOMServer(string sCOMServerID, out dynamic appServer) {
         appServer = null;
         RC r;
         try {
            // Passing true makes an unknown ProgID throw, so that case is caught here and returns
            // Failed_Exception.
            appServer = Activator.CreateInstance(Type.GetTypeFromProgID(sCOMServerID, true));
         }
         catch (Exception ex) {
            LogException(ex, null);
            return RC.Failed_Exception;
         }
         // Any non-Success activation code is returned as is, with appServer still holding the
         // created instance.
         if ((r = ActivateCOMServer(appServer)) != RC.Success)
            return r;

         try {
            int version = GetAppVersionInternal(appServer);
            appServer.Visible = false;
            appServer.DisplayAlerts = 0;
            appServer.FeatureInstall = 0;
            var wo = appServer.Options;
            if (wo != null) {
               wo.WarnBeforeSavingPrintingSendingMarkup = false;
               wo.BackgroundSave = true;
               wo.SavePropertiesPrompt = false;
               wo.PromptUpdateStyle = false;
               wo.ConfirmConversions = false;
               // For example, version 14 gets these settings but skips RemovePdfImportWarning,
               // which needs 15 or higher.
               if (version >= 12) {
                  wo.DoNotPromptForConvert = true;
                  wo.UpdateFieldsAtPrint = false;
                  wo.UpdateLinksAtPrint = false;
                  appServer.DisplayDocumentInformationPanel = false;
               }
            }
            appServer.AddIns.Unload(false);
            if (version >= 15) {
               RemovePdfImportWarning(version);
            }
            UnblockWordFilesProcessing(new Version(appServer.Version));
         }
         catch (Exception ex) {
            // Logging without returning lets a server that rejects an option still come back as
            // Success.
            LogException(ex, null);
         }
         return RC.Success;
      }
   }
}
