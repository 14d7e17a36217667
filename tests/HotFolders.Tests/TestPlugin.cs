using System.Collections.Generic;
using Utils;

namespace HotFolders.Action
{
	// A plug-in for the tests: Core.LoadActionList finds it in the copy of this assembly in Actions/.
	public class PluginConnector
	{
		public string GetClassName() => nameof(TestNoop_Action);
	}

	public class TestNoop_Action : PluginAction_Base
	{
		public override string Name => "testNoop";
		public override string Description => "";
		public override string MenuGroup => "MG_8";
		public override object Image => null;
		public override void GetSettings(ActionSettings settings, out List<string> descriptions) => descriptions = new List<string> { "", "", "" };
		public override bool EditSettings(EditSettingsData esdata) => false;
		// Fails when its Settings.ini says [Test] Fail=1.
		public override RC Run(RunData rdata) => IniFile.FromString(rdata.jobSettings.settings)?.GetBool("Test", "Fail") == true ? RC.WrongParameters : RC.OK;
	}
}
