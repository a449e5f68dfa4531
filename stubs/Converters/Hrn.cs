// Stand-in for the SubSystems.HR converter (not available here): mode 1 converts HTML to RTF and mode 2 RTF
// to HTML, keeping text, paragraphs, line breaks, bold and italic. The licence info is accepted and unused.
using System;

namespace SubSystems.HR
{
    public class Hrn
    {
        public static void HrsSetLicenseInfo(string key, string id, string product) { }

        public string HrsConvertBuffer(string input, int mode) =>
            mode == 1 ? Markup.HtmlToRtf(input) :
            mode == 2 ? Markup.RtfToHtml(input) :
            throw new ArgumentOutOfRangeException(nameof(mode));
    }
}
