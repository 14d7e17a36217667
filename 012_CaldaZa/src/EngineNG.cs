/*
 * Initializes a task processor with the given global settings, then installs a factory delegate on
 * its helper registry. The delegate builds a GDI image, PowerPoint or GP helper from a helper ID
 * and passes the folder, settings and printer abilities through to it.
 */
global using Utils;
namespace CaldaZa
{
	public partial class EngineNG
	{
		public static CTaskProc Init(CTaskProc tpImpl, ITaskProc.CGlobalSettings gs)
		{
			tpImpl.Init(gs);
			tpImpl.m_DIHelper.m_AddNGHelper = delegate(ITaskProc.EHelperID hid, string folder, ITaskProc.CGlobalSettings glbs, CPrintersAbilities printerAbilities)
			{
				switch (hid)
				{
				case ITaskProc.EHelperID.GDIImageHelper:
					return new GDIImageHelper(folder, glbs, printerAbilities);
				case ITaskProc.EHelperID.PPTHelper:
					return new PowerPointHelper(folder, glbs, printerAbilities);
				case ITaskProc.EHelperID.GPInterfaceHelper:
					return new GPHelper(folder, glbs, printerAbilities);
				default:
					return null;
				}
			};
			return tpImpl;
		}
	}
}
