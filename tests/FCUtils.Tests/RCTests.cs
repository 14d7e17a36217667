/*
 * Checks that several success names share the value zero, that Succeed, Failed and GetDescription
 * agree, and that a code stored as an int in an IniFile survives a trip through text, with
 * DEBUG_UNDEF as the default for a missing entry.
 */
using System;
using Utils;
using Xunit;

namespace FCUtils.Tests
{
	public class RCTests
	{
		[Fact]
		public void SuccessNamesShareZeroAndCodesReadBackFromIni()
		{
			Assert.Equal(0, (int)RC.Success);
			Assert.True(RC.FCSUCCESS == RC.OK && RC.OK == RC.S_OK);
			Assert.True(((RC)SpecialValues.success).Succeed());
			Assert.True(RC.FileNotFound.Failed());
			Assert.Equal(0x55457272, (int)RC.DEBUG_UNDEF);
			Assert.Contains("File not found", RC.FileNotFound.GetDescription());
			Assert.Equal("Success", RC.OK.GetDescription());

			var ini = new IniFile();
			ini.SetInt("Result", "Retcode", (int)RC.PdfRenderFailed);
			ini = IniFile.FromString(ini.ToString());
			Assert.Equal(RC.PdfRenderFailed, (RC)ini.GetInt("Result", "Retcode", (int)RC.DEBUG_UNDEF));
			Assert.Equal(RC.DEBUG_UNDEF, (RC)ini.GetInt("Result", "Missing", (int)RC.DEBUG_UNDEF));
		}
	}
}
