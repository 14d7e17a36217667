using System.Runtime.CompilerServices;
using TorlaRiaControlPanel.Listeners;

namespace System.Workers
{
    /// <summary>
    /// The static constructor runs TestIdentifier, StartMessage and RevertGetter once per
    /// AppDomain, and each new instance runs RevertGetter again.
    /// </summary>
    class ParamsCustomerWorker
    {
        static bool m_ExporterPredicate;

        /// <summary>
        /// The empty body is intended: calling this triggers the static constructor before the
        /// caller continues.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CustomizeWorker()
        {
            // We need an explicit call to the static constructor to make sure it gets run.
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ParamsCustomerWorker()
        {
            DispatcherExporterListener.RevertGetter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ParamsCustomerWorker()
        {

            DispatcherExporterListener.TestIdentifier();
            DispatcherExporterListener.StartMessage();

            DispatcherExporterListener.RevertGetter();
        }
    }
}
