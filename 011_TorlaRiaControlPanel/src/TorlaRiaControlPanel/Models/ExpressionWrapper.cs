using System.Collections.Generic;
using System.Runtime.InteropServices;
using Utils;
using HotFolders;


namespace TorlaRiaControlPanel.Models
{
    public partial class ExpressionWrapper
    {
        protected XmlLogger _TestsWrapper = null;
        protected readonly string m_RequestWrapper;
        protected readonly int _AttrWrapper;
        protected readonly int managerWrapper;
        protected readonly bool _ExporterWrapper;
        protected bool watcherWrapper = true;
        /// <summary>
        /// Executable and host names kept as a fixed list; entries are compared as strings, so a
        /// renamed binary would not match.
        /// </summary>
        private readonly List<string> _IteratorWrapper = new List<string>()
        {
            "FolderML.exe",
            "FolderML.vshost.exe",
            "FolderML.Host.exe",
            "ControlPanelHost",
            "DumpFolders"
        };

        /// <summary>
        /// NoInlining keeps this method as its own frame, so it is not merged into its callers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected Microsoft.Win32.RegistryKey DefineParams()
        {
            return null;
        }

        // ======================================== constructor =================================

        public ExpressionWrapper(string ident, int col_max, int fieldcount, bool loadpol2, bool isvisitor3)
        {
        }

        // ================================== Public methods ================================
        public bool AddRecord()
        {
            return true;
        }

        /// <summary>
        /// The default 6 applies only when the caller omits the argument; it is bound at the call
        /// site.
        /// </summary>
        public ProtoFlags EnableRecord(int indexOf_last = 6) // indexOf_last = 6
        {
            return default(ProtoFlags);
        }
        public ProtoFlags CallRecord(string value)
        {
            return default(ProtoFlags);
        }

        /// <summary>
        /// ivkmin defaults to 6, matching EnableRecord and CheckParams.
        /// </summary>
        public ProtoFlags PrintRecord(string instance, int ivkmin = 6)
        {
            return default(ProtoFlags);
        }

        ProtoFlags RunRecord(string reference, string token, string proc)
        {
            return default(ProtoFlags);
        }

        private string PrepareRecord()
        {
            return null;
        }

        public virtual bool AwakeAuthentication(string item)
        {
            return true;
        }

        bool ConcatRecord(string first, string visitor, string proc)
        {
            return true;
        }

        /// <summary>
        /// map is always set to 0 before returning.
        /// </summary>
        public bool NewRecord(string name, out uint map)
        {
            map = 0;
            return true;
        }

        public string RestartRecord()
        {
            return null;
        }

        private byte[] IncludeRecord(string asset)
        {
            return null;
        }

        private string ResolveRecord(byte[] reference)
        {
            return null;
        }

        private string PostRecord(string res, int secondHigh)
        {
            return null;
        }

        private int ResetRecord(char init)
        {
            return 0;
        }

        private byte RevertRecord(string value)
        {
            return 0;
        }

        private static string CancelParams(string reference)
        {
            return null;
        }

        private static int ExcludeParams(uint ID_asset)
        {
            return 0;
        }

        private bool AwakeParams(uint identlength)
        {
            return true;
        }

        private string SortParams()
        {
            return null;
        }

        public string CheckParams(int last_ID = 6)
        {
            return null;
        }

        private string PushParams(string config)
        {
            return null;
        }

        public void InvokeParams(string info)
        {
        }

        private bool SetupParams(string config)
        {
            return true;
        }

        public string ForgotParams()
        {
            return null;
        }

        private string MapParams()
        {
            return null;
        }

        private static string RegisterParams()
        {
            return null;
        }

        public static string OrderParams(string value, int version_cfg, int length_rule, int first2end, string counter3, int end_second4, string ident5, string config6 = null)
        {
            return null;
        }

        /// <summary>
        /// reg is set to null before the result is returned.
        /// </summary>
        public bool FindParams(string name, out string reg)
        {
            reg = null;
            return true;
        }

        /// <summary>
        /// result2 is always assigned, as an out parameter requires.
        /// </summary>
        public static bool ChangeParams(string key, string attr, string util, out string result2)
        {
            result2 = null;
            return true;
        }

        /// <summary>
        /// Takes the struct by ref so changes to its fields reach the caller's copy.
        /// </summary>
        bool StopParams(ref ComparatorDescriptorClass item)
        {
            return true;
        }

        internal static uint RemoveParams(uint insert_VAt)
        {
            return 0u;
        }

        internal static string ConnectParams()
        {
            return null;
        }

        /// <summary>
        /// Explicit layout overlays four bytes on the uint at offset 0: writing algoValue changes
        /// all four byte fields, and each byte write changes one byte of algoValue.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct TemplateAuthenticationConfig
        {
            /// <summary>
            /// Which byte of algoValue sits at offset 0 depends on byte order; on little-endian x86
            /// it is the low byte, so algoValue 0x04030201 gives 0x01 here.
            /// </summary>
            [FieldOffset(0)]
            internal byte m_StatusValue;
            [FieldOffset(1)]
            internal byte m_ContextValue;
            [FieldOffset(2)]
            internal byte _ServiceValue;
            [FieldOffset(3)]
            internal byte advisorValue;
            /// <summary>
            /// Shares storage with the four byte fields above.
            /// </summary>
            [FieldOffset(0)]
            public uint algoValue;

            public bool CustomizeIdentifier()
            {
                return true;
            }

            public bool CollectIdentifier()
            {
                return true;
            }

            public UserResourceShareMode QueryIdentifier()
            {
                return default(UserResourceShareMode);
            }

            public UserResourceShareMode Settings
            {
                get
                {
                    return default(UserResourceShareMode);
                }
            }
        }

        private sealed class RegistryValue
        {
            public string tokenizerValue;

            public RegistryValue()
            {
            }

            internal bool VisitIdentifier(string value)
            {
                return true;
            }
        }

        /// <summary>
        /// A value type holding a reference back to its owning ExpressionWrapper; copies share that
        /// reference.
        /// </summary>
        private struct ComparatorDescriptorClass
        {
            public string consumerValue;
            public ExpressionWrapper m_InstanceValue;
            public uint _AdapterValue;
        }

        /// <summary>
        /// Pack = 1 with six uint fields gives a fixed 24-byte layout with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DecoratorAuthenticationConfig
        {
            internal uint _ExporterValue;
            internal uint m_WatcherValue;
            internal uint iteratorValue;
            internal uint mapperValue;
            internal uint _ReaderValue;
            internal uint _PublisherValue;
        }

        /// <summary>
        /// Three packed uints, 12 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct RoleRoleModel
        {
            public uint _CreatorValue;
            public uint listenerValue;
            public uint _MockValue;
        }

        /// <summary>
        /// Three packed uints, 12 bytes; the field order is the memory order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct StrategyDescriptorTask
        {
            internal uint m_HelperValue;
            internal uint queueValue;
            internal uint _RuleValue;
        }

        /// <summary>
        /// Five packed uints, 20 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct StructAuthenticationItem
        {
            internal uint expressionValue;
            internal uint m_TestsValue;
            internal uint m_RequestValue;
            internal uint m_AttrValue;
            internal uint m_ManagerValue;
        }
    }
}
