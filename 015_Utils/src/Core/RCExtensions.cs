using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Utils
{
	/// <summary>Codes of the engine's helpers; each is cast to RC and shares its value space.</summary>
	public enum SpecialValues
	{
		success = RC.Success,
		NoHelpers = RC.HelperNotFound,
		notImplemented = RC.NotImplemented,
		incorrectArg = RC.InvalidArgument,
		FileNotExist = RC.FileNotFound,
		exception = RC.RuntimeException,
		CantStartApplication = RC.ProcessCreationError,
		UserInputNotAvailable = 0x55496E41, // 'UInA'
		NoFilesInfo = 0x4E6F4649, // 'NoFI'
		nothingToDo = RC.NothingToProcess,
		unknownError = RC.UnknownError,
		cant = RC.Fail,
		convertException = RC.ConvertError,
	}

	/// <summary>Codes of the office helpers, as RC values.</summary>
	public static class ErrorCodes
	{
		public const RC ERR_NONE = RC.Success;
		public const RC ERROR_HELPER_UNSUPPORTED_PROCEDURE = RC.ProcedureUnsupported;
		public const RC ERROR_COMMON_INVALID_INPUT_OUTPUT_OPTIONS = (RC)0x43494F4F; // 'CIOO'
		public const RC ERROR_OPENOFFICEHELPER_DESKTOP_CREATE_FAILED = (RC)0x4F4F4443; // 'OODC'
		public const RC ERROR_OPENOFFICEHELPER_FILE_OPEN_FAILED = (RC)0x4F4F464F; // 'OOFO'
		public const RC ERROR_OPENOFFICEHELPER_FILE_PDF_SAVE_FAILED = (RC)0x4F4F5053; // 'OOPS'
		public const RC ERROR_OPENOFFICEHELPER_FILE_PRINT_FAILED = (RC)0x4F4F5050; // 'OOPP'
		public const RC ERROR_OPENOFFICEHELPER_FILE_RTF_SAVE_FAILED = (RC)0x4F4F5253; // 'OORS'
		public const RC ERROR_OPENOFFICEHELPER_FILE_TXT_SAVE_FAILED = (RC)0x4F4F5453; // 'OOTS'
		public const RC ERROR_OPENOFFICEHELPER_INVALID_INPUT_OUTPUT_OPTIONS = (RC)0x4F4F494F; // 'OOIO'
		public const RC ERROR_OPENOFFICEHELPER_INVALID_OUTPUT_FILE_FORMAT = (RC)0x4F4F4F46; // 'OOOF'
		public const RC ERROR_OPENOFFICEHELPER_INVALID_SAVE_TYPE = (RC)0x4F4F5354; // 'OOST'
		public const RC ERROR_OPENOFFICEHELPER_MISSING_EXTERNAL_DEPENDENCIES = (RC)0x4F4F4D44; // 'OOMD'
	}

	public static class RCExtensions
	{
		public static bool Failed(this RC rc) => rc != RC.Success;
		public static bool Succeed(this RC rc) => rc == RC.Success;
		public static bool IsNotSUCCESS(this RC rc) => rc != RC.Success;

		/// <summary>Readable text of a code: "Success" for 0, else its name in words and its value.</summary>
		public static string GetDescription(this RC rc)
		{
			if (rc == RC.Success) return "Success";
			string name = Enum.GetName(typeof(RC), rc);
			return name == null ? $"Error 0x{(int)rc:X8}" : $"{GetDescription((Enum)rc)} (0x{(int)rc:X8})";
		}

		/// <summary>The [Description] of an enum value, else its name split into words.</summary>
		public static string GetDescription(this Enum value)
		{
			string name = value.ToString();
			var field = value.GetType().GetField(name);
			var attr = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
			if (attr != null) return attr.Description;
			string words = Regex.Replace(name.Replace('_', ' ').Trim(), "(?<=[a-z0-9])(?=[A-Z])", " ");
			return words.Length > 1 ? char.ToUpper(words[0]) + words.Substring(1).ToLower() : words;
		}
	}
}
