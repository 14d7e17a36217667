using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Tasks
{
    class DecoratorValueTask
    {
        internal static ModuleHandle m_HelperPredicate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RuntimeTypeHandle GetWorker(int token)
        {
            // The token must belong to the module captured in the static constructor. A token from
            // another module resolves against the wrong tables or throws.
            return m_HelperPredicate.GetRuntimeTypeHandleFromMetadataToken(token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RuntimeFieldHandle PrintWorker(int token)
        {
            return m_HelperPredicate.GetRuntimeFieldHandleFromMetadataToken(token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DecoratorValueTask()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static DecoratorValueTask()
        {
            // Only the first module is kept, so tokens from any other module of this assembly
            // cannot be resolved here.
            m_HelperPredicate = typeof(DecoratorValueTask).Assembly.GetModules()[0].ModuleHandle;
        }
    }
}
