/*
 * Gives late-bound access to objects, mostly COM automation servers, through reflection. Invoke
 * and its overloads call a member by name on the object's runtime type. GetData, SetData and
 * GetCompoundData build on Invoke for property reads and writes, and ReleaseCOMServer frees a
 * server object once the caller is done with it.
 */
using System;
using System.Runtime.InteropServices;

using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    public class COMHelper
    {
        /// <summary>
        /// Callback shape for per-document processing. The document object and the exchange data
        /// are both passed by ref, so the callee can replace either one.
        /// </summary>
        public delegate Utils.RC FileProcessingFunc(ref object myDoc, ref CDataExchange dataExchange);

        public static void ReleaseCOMServer(ref object appServer)
        {
            if (appServer != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(appServer))
                {
                    // Drops the runtime wrapper's reference count to zero at once, and the forced
                    // collection and finalizer wait then reclaim any wrappers still pending.
                    // Non-COM objects are left as they are, and the caller's variable is not
                    // cleared for them.
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(appServer);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    appServer = null;
                }
            }
        }

        public static bool ValidateObject(object x)
        {
            if (x == null)
            {
                return false;
            }
            return System.Runtime.InteropServices.Marshal.IsComObject(x);
        }

        public static object Invoke(object obj, string method, System.Reflection.BindingFlags binding, params object[] par)
        {
            Type type = obj.GetType();
            object result = type.InvokeMember(method, binding, null, obj, par);
            return result;
        }
        public static object InvokeMethod(object obj, string method, params object[] par)
        {
            Type type = obj.GetType();
            object result = type.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, obj, par);
            return result;
        }
        public static object InvokeMethod(object obj, string method)
        {
            Type type = obj.GetType();
            object result = type.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, obj, null);
            return result;
        }

        /// <summary>
        /// Walks a chain of property reads from the root. A path of "A","B" returns rootObj.A.B,
        /// and an empty path returns rootObj itself.
        /// </summary>
        public static object GetCompoundData(object rootObj, params string[] path)
        {
            object result = rootObj;
            foreach (string name in path)
            {
                result = Invoke(result, name, System.Reflection.BindingFlags.GetProperty, null);
            }
            return result;
        }

        public static object GetData(object obj, string name)
        {
            object result = Invoke(obj, name, System.Reflection.BindingFlags.GetProperty, null);
            return result;
        }

        public static void SetData(object obj, string name, object data)
        {
            Invoke(obj, name, System.Reflection.BindingFlags.SetProperty, new object[] { data });
        }
    }
}
