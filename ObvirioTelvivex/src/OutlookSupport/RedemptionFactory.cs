using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.OutlookSupport
{
    /// <summary>
    /// Creates RDO sessions bound to the same profile and store as an Outlook session.
    /// </summary>
    class RedemptionFactory
    {
        bool initialized;

        /// <summary>
        /// Loads the Redemption library; a failure stops the start-up here rather than at the
        /// first sync.
        /// </summary>
        public void Initialize()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Redemption.RDOSession).TypeHandle);
            initialized = true;
        }

        public Redemption.RDOSession RDOSession(Outlook.NameSpace session)
        {
            if (!initialized)
                Initialize();
            return new Redemption.RDOSession { MAPIOBJECT = session.MAPIOBJECT };
        }
    }
}
