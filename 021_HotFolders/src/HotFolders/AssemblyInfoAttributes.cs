/*
 * Declares assembly-level attributes that each carry one version stamp.
 * AssemblyVersionPartAttribute holds one int, and each sealed subclass names one part: the major,
 * minor, build or revision of the UI, native or toolkit version. Because AttributeUsage is itself
 * inherited, the subclasses are also limited to assemblies. With AllowMultiple left false, each
 * one can appear at most once.
 */
using System;

namespace HotFolders
{
	/// <summary>
	/// Version stamps a plug-in carries in its Assembly2Info.cs: its UI, native and toolkit
	/// versions, the host version it was checked against and its project id.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public abstract class AssemblyVersionPartAttribute : Attribute
	{
		public int Value { get; }
		/// <summary>
		/// The constructor is protected, so only the subclasses below can be built, and Value is
		/// set only here.
		/// </summary>
		protected AssemblyVersionPartAttribute(int value) => Value = value;
	}

	/// <summary>
	/// Written, for example, as [assembly: AssemblyUiMajor(3)] and read back through
	/// GetCustomAttribute&lt;AssemblyUiMajorAttribute&gt;().Value.
	/// </summary>
	public sealed class AssemblyUiMajorAttribute : AssemblyVersionPartAttribute { public AssemblyUiMajorAttribute(int v) : base(v) { } }
	public sealed class AssemblyUiMinorAttribute : AssemblyVersionPartAttribute { public AssemblyUiMinorAttribute(int v) : base(v) { } }
	public sealed class AssemblyUiBuildAttribute : AssemblyVersionPartAttribute { public AssemblyUiBuildAttribute(int v) : base(v) { } }
	public sealed class AssemblyUiRevisionAttribute : AssemblyVersionPartAttribute { public AssemblyUiRevisionAttribute(int v) : base(v) { } }
	public sealed class AssemblyNativeMajorAttribute : AssemblyVersionPartAttribute { public AssemblyNativeMajorAttribute(int v) : base(v) { } }
	public sealed class AssemblyNativeMinorAttribute : AssemblyVersionPartAttribute { public AssemblyNativeMinorAttribute(int v) : base(v) { } }
	public sealed class AssemblyNativeBuildAttribute : AssemblyVersionPartAttribute { public AssemblyNativeBuildAttribute(int v) : base(v) { } }
	public sealed class AssemblyNativeRevisionAttribute : AssemblyVersionPartAttribute { public AssemblyNativeRevisionAttribute(int v) : base(v) { } }
	public sealed class AssemblyHfToolkitMajorAttribute : AssemblyVersionPartAttribute { public AssemblyHfToolkitMajorAttribute(int v) : base(v) { } }
	public sealed class AssemblyHfToolkitMinorAttribute : AssemblyVersionPartAttribute { public AssemblyHfToolkitMinorAttribute(int v) : base(v) { } }
	public sealed class AssemblyHfToolkitBuildAttribute : AssemblyVersionPartAttribute { public AssemblyHfToolkitBuildAttribute(int v) : base(v) { } }
	public sealed class AssemblyHfToolkitRevisionAttribute : AssemblyVersionPartAttribute { public AssemblyHfToolkitRevisionAttribute(int v) : base(v) { } }

	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class AssemblyHfCheckLevelAttribute : Attribute
	{
		/// <summary>
		/// Set as a named argument, as in [assembly: AssemblyHfCheckLevel(Major = 2)], and stays 0
		/// when omitted.
		/// </summary>
		public int Major { get; set; }
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class AssemblyProjectGuidAttribute : Attribute
	{
		public string Guid { get; }
		/// <summary>
		/// The string is stored exactly as passed, with no parsing or format check.
		/// </summary>
		public AssemblyProjectGuidAttribute(string guid) => Guid = guid;
	}
}
