/*
 * Declares ManagedSetting's state flags; None is its only member.
 */
using System;

namespace Obvirio.Telvivex.DA
{
    public partial class ManagedSetting
    {
        [Flags]
        public enum SettingStateFlags : long
        {
            None = 0
        }
    }
}
