using System;
using System.Runtime.CompilerServices;

namespace TorlaRiaControlPanel.Tasks
{
    class ClassDescriptorTask
    {

        static internal ModuleHandle comparatorParam;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RuntimeTypeHandle ListExpression(int token) { return comparatorParam.GetRuntimeTypeHandleFromMetadataToken(token); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RuntimeFieldHandle ChangeExpression(int token) { return comparatorParam.GetRuntimeFieldHandleFromMetadataToken(token); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ClassDescriptorTask()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ClassDescriptorTask() { comparatorParam = typeof(ClassDescriptorTask).Assembly.GetModules()[0].ModuleHandle; }
    }
}
