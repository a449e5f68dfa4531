/*
 * Single-method contract for acting on a protocol URL given as a Uri.
 */
using System;

namespace Obvirio.Telvivex
{
    public interface IProtocolHandler
    {
        void HandleProtocolUrl(Uri protocol);
    }

}
