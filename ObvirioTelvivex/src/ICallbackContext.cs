/*
 * Hands a callback to Post for running in this context.
 */
using System;

namespace Obvirio.Telvivex
{
    interface ICallbackContext
    {
        void Post(Action callback);
    }
}
