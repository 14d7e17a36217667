/*
 * Printing helper whose disposal does nothing and whose helper-info request always returns
 * InvalidFunction without touching its arguments.
 */
namespace CaldaZa
{
    public class CMyPrintHelper : CPrintingBase
    {
        public override void Dispose()
        {
            return;
        }

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            return Utils.RC.InvalidFunction;
        }
    }
}
