namespace Utils
{
	/// <summary>
	/// Job step results under the names the CopyTo action returns them by, as RC: each holds the value of the RC member
	/// that means the same, so RC_NOERROR is RC.OK.
	/// </summary>
	public static class JobResult
	{
		public enum code
		{
			RC_NOERROR = (int)RC.NOERROR,
			RC_FILE_IO_ERROR = (int)RC.FileIOError,
			RC_CANNOT_CREATE_OUTPUT_FILE = (int)RC.CreateFolderFailed,
			RC_PLUGIN_ACTION_FAILED = (int)RC.ACTION_FAILED,
			RC_PLUGIN_ACTION_FAIL_INIT_TP = (int)RC.InitializationError,
		}
	}
}
