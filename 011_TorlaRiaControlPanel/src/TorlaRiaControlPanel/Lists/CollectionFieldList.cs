using System.Runtime.CompilerServices;

namespace TorlaRiaControlPanel.Lists
{
    class CollectionFieldList 
    {

        /// <summary>
        /// NoInlining keeps each hook call inside its own constructor frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CollectionFieldList()
        {
            System.Composer.InitializerValue.RevertIdentifier();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static CollectionFieldList()
        {
            System.Composer.InitializerValue.InvokeDefinition();
            System.Composer.InitializerValue.RevertIdentifier();
        }

        static bool m_VisitorParam = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PatchExpression() { }

    }
}
