using System;
using System.IO;
using CaldaZa;

namespace CaldaZa.Tests
{
	/// <summary>An engine (CTaskProc) started in a temp folder of its own, released after each test.</summary>
	public abstract class EngineTestBase : IDisposable
	{
		protected readonly string dir;
		protected readonly CTaskProc tp;

		protected EngineTestBase()
		{
			dir = Path.Combine(Path.GetTempPath(), GetType().Name + "." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			tp = CaldaZa.EngineNG.Init(new CTaskProc(), new ITaskProc.CGlobalSettings
			{
				m_sTempFolderPath = Path.Combine(dir, "temp"),
				m_sLogFilePath = Path.Combine(dir, "engine.log")
			});
		}

		public void Dispose()
		{
			tp.Release();
			try { Directory.Delete(dir, true); } catch (IOException) { }
		}
	}
}
