/*
 * Logging at critical, warning, general and verbose levels; critical and warning can take an
 * exception, and messages take params arguments.
 */
using System;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.Util
{
    public interface ILogger
    {
        void Critical(string message, Exception ex, params object[] obj);
        void Critical(Exception ex);
        void Critical(string message, params object[] obj);
        void Warning(string message, Exception ex, params object[] obj);
        void Warning(Exception ex);
        void Warning(string message, params object[] obj);
        void General(string message, params object[] obj);
        void Verbose(string message, params object[] obj);
    }
}
