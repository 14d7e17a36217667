/*
 * Watcher subclass whose Setup, load and save overrides have empty bodies. It holds one nested
 * settings object that describes a time window: a From choice, a To choice and two flags, with
 * update and setup methods that take an IniFile.
 */
using Utils;

namespace TorlaRiaControlPanel.Listeners
{
    public class StrategyAlgo : System.Watchers.MapCustomerWatcher
    {
        internal SerializerGetterSerializer _DescriptorAlgo;

        public void Setup(string i)
        {
        }

        protected override void DoLoad(bool wanti)
        {
        }

        protected override void DoSave()
        {
        }

        public class SerializerGetterSerializer
        {
            public string _ProductMethod;
            public From _MappingMethod;
            public To m_AttributeMethod;
            public bool m_StateMethod;
            public bool m_StrategyMethod;

            /// <summary>
            /// Readonly fixed string that the methods here never read.
            /// </summary>
            private readonly string m_DescriptorMethod = "iNet";

            public void UpdateGetter(IniFile reference)
            {
            }

            public void SetupGetter(IniFile init)
            {
            }

            public enum From
            { 
                /// <summary>
                /// The relative presets run from 0 to 3, and CustomDate sits at -1, outside that
                /// run.
                /// </summary>
                TodayFromMidnight = 0,
                OneDayAgo = 1,
                TwoDaysAgo = 2,
                OneWeekAgo = 3,
                CustomDate = -1,
            }
            public enum To
            {
                Now = 0,
                /// <summary>
                /// CustomDate has the value -1 here too, the same as in From.
                /// </summary>
                CustomDate = -1,
            }
        }
    }
}
