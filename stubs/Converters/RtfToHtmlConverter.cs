// Stand-in for MarkupConverter's RTF to HTML converter (not available here); it shares Markup with Hrn.
namespace MarkupConverter
{
    public static class RtfToHtmlConverter
    {
        public static string ConvertRtfToHtml(string rtf) => SubSystems.HR.Markup.RtfToHtml(rtf);
    }
}
