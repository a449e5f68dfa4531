using Obvirio.Telvivex.Util;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.OutlookSupport
{
    /// <summary>
    /// Prepares the e-mails the add-in offers to send; the user reviews and sends them.
    /// </summary>
    class EmailCreator
    {
        /// <summary>
        /// A new e-mail telling colleagues about ProperSync.
        /// </summary>
        public ComUtil.Wrapper<Outlook.MailItem> CreateEvangelicalEmail()
        {
            return new EmailHelper().CreateEmail(new EmailHelper.EmailTemplate
            {
                Header = Resources.EvangelicalEmailSubject,
                HtmlBody = Resources.EvangelicalEmailTemplate,
            });
        }
    }
}
