using System;
using System.Windows;
using TaskProcessor.Communicator;
using Utils;

namespace TorlaRiaControlPanel.Classes
{
    // =================================== TaskProcessor.Communicator.Converter ============================================

    public class FieldDescriptorClass : Converter
    {
        TorlaRia.MainWindow _ListenerWrapper;
        /// <summary>
        /// Single shared instance held statically across the process.
        /// </summary>
        static FieldDescriptorClass mockWrapper;

        public static FieldDescriptorClass MoveRecord()
        {
            return null;
        }

        public static void CalcRecord()
        {
        }

        public FieldDescriptorClass()
        {
        }
        protected override void OnWaitForTL()
        {
        }

        /// <summary>
        /// Always true, so the base Converter sees a cancel request on every check.
        /// </summary>
        protected override bool IsCancelling()
        {
            return true;
        }

        protected override void OnAbnormalExit(RC item, string pol)
        {
        }

        protected override void OnCallback(string key)
        {
        }

        [Serializable]
        private sealed class ObjectParamWatcher
        {
            /// <summary>
            /// Shared stateless instance; m_RegValue below binds to it, so it must be initialized
            /// first, as its declaration order ensures.
            /// </summary>
            public static readonly ObjectParamWatcher _StubValue = new ObjectParamWatcher();

            /// <summary>
            /// Cached delegate to the shared instance's method, created once when the class
            /// initializes.
            /// </summary>
            public static Action m_RegValue = _StubValue.VerifyIdentifier;

            public ObjectParamWatcher()
            {
            }

            internal void VerifyIdentifier()
            {
            }
        }

        internal static void ValidateRecord()
        {
        }
    }
}
