/*
 * Hook that receives the form-instance creation event arguments before a form is created.
 */
using AddinExpress.OL;

namespace Obvirio.Telvivex
{
    interface ILinkItemContext
    {
        void BeforeFormInstanceCreate(BeforeFormInstanceCreateEventArgs args);
    }
}
