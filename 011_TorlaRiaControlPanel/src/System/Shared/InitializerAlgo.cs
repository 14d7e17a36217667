/*
 * A Converter subclass that passes a fixed string to its base constructor and overrides each of
 * its hooks with an empty body. The static members return nothing useful: SetupValue returns null
 * and never reads _ErrorAlgo.
 */
using System;
using Utils;
using TaskProcessor.Communicator;
using TorlaRia;

namespace System.Shared
{
    public class InitializerAlgo : Converter
    {
        MainWindow m_CodeAlgo;

        private static InitializerAlgo _ErrorAlgo;
        public static InitializerAlgo SetupValue()
        {
            // Done
            return null;
        }

        public static void PostValue()
        {
        }

        public InitializerAlgo()
            : base("samplecorp\\tesseract")
        {
        }

        protected override void OnWaitForTL()
        {
        }

        protected override bool IsCancelling()
        {
            // Returns true on every call, whatever the state of the object.
            return true;
        }

        protected override void OnAbnormalExit(RC info, string token)
        {
        }

        protected override void OnCallback(string init)
        {
        }

        internal static void UpdateValue()
        {
        }
    }
}
