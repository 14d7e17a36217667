namespace CaldaZa
{
	public partial class EngineNG
	{
		/// <summary>Engine error codes as RC values.</summary>
		public static class FCEErr
		{
			public const Utils.RC FCERR_SOURCEDOC_INVALID = Utils.RC.InvalidParameter;
		}
	}
}
