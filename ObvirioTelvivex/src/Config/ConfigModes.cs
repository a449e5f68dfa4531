/*
 * Bit-flag enums for activation, disable and setting choices; values in each enum can be OR-ed
 * together, and the 0x10000 bits sit apart from the low mode or reason bits.
 */
using System;

namespace Obvirio.Telvivex.Config
{
    [Flags]
    enum ActivationModes
    {
        Auto = 0x01,
        Prompt = 0x02,
        SuppressErrorOnAuto = 0x10000,
    }

    [Flags]
    public enum DisableModes
    {
        None = 0x0000,
        Always = 0x0001,
        EvalutaionExpired = 0x0002,
        NotRegistered = 0x0004,
        AtStartup = 0x0008,
        PropagateToOutlook = 0x10000,
    }

    [Flags]
    enum SettingMask
    {
        None = 0x0000,
        /// <summary>
        /// Unknown is an alias of None, so both name the zero value and a mask of 0 reads as
        /// either.
        /// </summary>
        Unknown = None,
        Folder = 0x0001,
        Source = 0x0002,
        FolderSource = 0x0004,
    }
}
