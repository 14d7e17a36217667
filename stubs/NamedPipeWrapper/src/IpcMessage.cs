// IpcMessage: the message the Processor (009), the service (017) and the control panel send one another through
// the pipe FM_Ipc_pipe. Both sides import it with NamedPipeWrapper and must load it from one assembly, since the
// connections carry it serialized; so it stands here, beside the replacement of the library.
using System;

namespace NamedPipeWrapper
{
    [Serializable]
    public class IpcMessage
    {
        /// <summary>Who sends: App.CP_UID, App.PROCESSOR_UID or App.SVC_UID.</summary>
        public uint senderUID;
        /// <summary>An IpcCmd.</summary>
        public int Id;
        /// <summary>The command's data, often INI text.</summary>
        public string Text;
    }
}
