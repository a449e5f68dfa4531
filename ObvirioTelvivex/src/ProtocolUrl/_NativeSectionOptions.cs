/*
 * Holds two flag sets, general and task options, as protobuf members 1 and 2. Values combine by
 * bitwise OR, so a GeneralOptions of 0x03 sets both DeleteRemoteWhenLocalDeleted and
 * AutomaticallyAddNewRemote.
 */
using System;
using ProtoBuf;

namespace Obvirio.Telvivex.ProtocolUrl {
    [ProtoContract(Name = "ProtocolNativeSectionOptions")]
    class NativeSectionOptions {
        [Flags]
        public enum GeneralFlags {
            DeleteRemoteWhenLocalDeleted    = 0x01,
            AutomaticallyAddNewRemote       = 0x02,
            AllowLocalAttach                = 0x04,
            AutomaticallyAttachLocal        = 0x08,
            SynchronizeCategories           = 0x10
        }

        [Flags]
        public enum TaskFlags {
            DownloadAndKeepOnlyMyTasks      = 0x01
        }

        [ProtoMember(1)]
        public GeneralFlags GeneralOptions;

        [ProtoMember(2)]
        public TaskFlags TaskOptions;

    }
}
