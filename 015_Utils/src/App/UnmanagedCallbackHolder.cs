using System;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>
	/// Keeps a callback delegate alive while native code may call it, and pins a handle to the callback's
	/// user object: Pointer is passed to native code and comes back as the callback's user data
	/// (GCHandle.FromIntPtr(ptr).Target gives the object back). Dispose frees the handle.
	/// </summary>
	public class UnmanagedCallbackHolder<T> : IDisposable where T : Delegate
	{
		GCHandle handle;

		public T Callback { get; private set; }
		public IntPtr Pointer => handle.IsAllocated ? GCHandle.ToIntPtr(handle) : IntPtr.Zero;

		public UnmanagedCallbackHolder(T callback, object param)
		{
			Callback = callback;
			if (param != null)
				handle = GCHandle.Alloc(param);
		}

		public void Dispose()
		{
			if (handle.IsAllocated)
				handle.Free();
			Callback = null;
		}
	}
}
