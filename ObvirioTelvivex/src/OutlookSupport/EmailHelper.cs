using System;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;

namespace Obvirio.Telvivex.OutlookSupport
{

    /// <summary>
    /// Shared tools for interacting with Oulook
    /// </summary>
    class EmailHelper
    {
        /// <summary>
        /// An email title/header, body text, and a map of text replacements [to body-text] to use
        /// </summary>
        public class EmailTemplate
        {
            public string Header { get; set; }
            public string HtmlBody { get; set; }
            public System.Collections.Generic.IDictionary<string, object> Replacements { get; set; }
        }


        private Application OutlookApp { get { return AddinModule.Active.OutlookApp; } }

        /// <summary>
        /// Generates a simple HTML email (no text replacements)
        /// </summary>
        /// <param name="template">An email title/header and body text to use</param>
        /// <returns>A new email</returns>
        public ComUtil.Wrapper<Microsoft.Office.Interop.Outlook.MailItem> CreateEmail(EmailTemplate template)
        {
            Microsoft.Office.Interop.Outlook.MailItem item = null;
            try
            {
                var tr = new TextReplacer();
                var replacements = template.Replacements ?? new Dictionary<string, object>();

                item = (Microsoft.Office.Interop.Outlook.MailItem)OutlookApp.CreateItem(OlItemType.olMailItem);
                item.Subject = tr.Replace(template.Header ?? "", replacements);
                item.HTMLBody = tr.Replace(template.HtmlBody ?? "", replacements);

                return ComUtil.Transient(item);
            }
            catch
            {
                ComUtil.ComRelease(ref item);
                throw;
            }
        }
    }
}
