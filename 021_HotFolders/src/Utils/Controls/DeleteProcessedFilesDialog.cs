/*
 * Binds a DeleteProcessedFiles dialog to one signed INI value whose size is the day count and
 * whose sign is the on/off flag. For example, -7 loads as 7 days switched off and saves back as
 * -7, and 0 loads as switched off.
 */
using Utils;

namespace Utils.Controls
{
	public class DeleteProcessedFilesDialog : CustomDialogData
	{
		private readonly string section;

		public DeleteProcessedFilesDialog(string section, in IniFile from)
		{
			this.section = section;
			var i = from.GetInt(section, "DeleteProcessedFilesAfter", 10);
			this.Dialog = new DeleteProcessedFiles
			{
				Days = System.Math.Abs(i),
				DeleteProcessed = i > 0
			};
			this.Dialog.UpdateData(CustomDialogPickerBase.ActualData.DataToUi);
		}

		public override void SaveToIni(IniFile ini)
		{
			if (this.Dialog is DeleteProcessedFiles dpf)
				ini.SetInt(section, "DeleteProcessedFilesAfter", dpf.DeleteProcessed ? dpf.Days : -dpf.Days);
		}
	}
}
