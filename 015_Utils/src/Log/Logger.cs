namespace Utils
{
	/// <summary>
	/// Imported with "using static" by the service (017); it holds no members the callers use.
	/// </summary>
	public static class Logger
	{
	}
}
