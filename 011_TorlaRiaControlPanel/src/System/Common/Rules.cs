/*
 * Supplies fixed default subject and body text by overriding two properties of
 * Tp_SMTPServerSettings. PushIdentifier hands back the same instance, and a static constructor
 * runs the shared initializer once before first use.
 */
namespace System.Common
{
    public class Rules : Utils.AppSettings
    {
        public class EventWrapperStatus : global::TaskProcessor.Communicator.Tp_SMTPServerSettings
        {
            #region HF emails
            /// <summary>
            /// This is a plain string, not an interpolated one, so {CandidateNumber} stays as
            /// literal text here.
            /// </summary>
            public override string Def_Subject => "Folder {CandidateNumber} mill startup notification";
            public override string Def_Body => "Mill Service was started up. No devices registered as busy.";
            #endregion

            public EventWrapperStatus PushIdentifier()
            {
                return this;
            }

            static EventWrapperStatus()
            {
                global::System.Composer.InitializerValue.InvokeDefinition();
            }
        }
    }
}
