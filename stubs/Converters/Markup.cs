// Shared code of the converter stand-ins (Hrn, RtfToHtmlConverter): a small RTF <-> HTML converter that keeps
// text, paragraphs, line breaks, bold and italic and drops everything else.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace SubSystems.HR
{
    internal static class Markup
    {
        struct State { public bool B, I, Skip; public int Uc; }

        const string SkippedGroups = " fonttbl colortbl stylesheet info pict object header headerl headerr footer footerl"
            + " footerr fldinst themedata colorschememapping latentstyles datastore listtable listoverridetable rsidtbl"
            + " generator xmlnstbl pntext pntxta pntxtb ";

        public static string RtfToHtml(string rtf)
        {
            rtf = rtf ?? "";
            var html = new StringBuilder();
            var p = new StringBuilder();
            var stack = new Stack<State>();
            var st = new State { Uc = 1 };
            var bytes = new List<byte>();
            bool ob = false, oi = false;
            int cp = 1252, skip = 0;

            void Put(string s)
            {
                if (st.Skip) return;
                if (ob != st.B)
                {
                    if (oi) p.Append("</i>");
                    if (ob) p.Append("</b>");
                    if (st.B) p.Append("<b>");
                    ob = st.B;
                    oi = false;
                }
                if (oi != st.I)
                {
                    p.Append(st.I ? "<i>" : "</i>");
                    oi = st.I;
                }
                p.Append(s);
            }
            void Text(char c)
            {
                if (skip > 0) skip--;
                else Put(c == '&' ? "&amp;" : c == '<' ? "&lt;" : c == '>' ? "&gt;" : c == '"' ? "&quot;" : c == '\u00A0' ? "&nbsp;" : c.ToString());
            }
            void Par()
            {
                if (st.Skip) return;
                if (oi) p.Append("</i>");
                if (ob) p.Append("</b>");
                ob = oi = false;
                html.Append("<p>").Append(p.Length == 0 ? "&nbsp;" : p.ToString()).Append("</p>");
                p.Clear();
            }
            void Flush()
            {
                if (bytes.Count == 0) return;
                string s;
                try { s = Encoding.GetEncoding(cp).GetString(bytes.ToArray()); }
                catch { s = new string(bytes.Select(b => (char)b).ToArray()); }
                bytes.Clear();
                foreach (var c in s) Text(c);
            }

            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '\\' && i + 3 < rtf.Length && rtf[i + 1] == '\'')
                {
                    if (skip > 0) skip--;
                    else if (!st.Skip && byte.TryParse(rtf.Substring(i + 2, 2), NumberStyles.HexNumber, null, out var b)) bytes.Add(b);
                    i += 3;
                    continue;
                }
                Flush();
                if (c == '{') stack.Push(st);
                else if (c == '}') { if (stack.Count > 0) st = stack.Pop(); skip = 0; }
                else if (c == '\r' || c == '\n') { }
                else if (c != '\\') Text(c);
                else if (++i < rtf.Length && !IsLetter(rtf[i]))
                {
                    char n = rtf[i];
                    if (n == '*') st.Skip = true;
                    else if (n == '~') Text('\u00A0');
                    else if (n == '_') Text('-');
                    else if (n == '\r' || n == '\n') Par();
                    else if (n == '\\' || n == '{' || n == '}') Text(n);
                }
                else if (i < rtf.Length)
                {
                    int s = i;
                    while (i < rtf.Length && IsLetter(rtf[i])) i++;
                    string w = rtf.Substring(s, i - s);
                    int a = i;
                    if (i < rtf.Length && rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                    int? arg = i - a > (rtf[a] == '-' ? 1 : 0) ? int.Parse(rtf.Substring(a, i - a)) : (int?)null;
                    if (i >= rtf.Length || rtf[i] != ' ') i--;
                    switch (w)
                    {
                        case "par": case "sect": case "page": case "row": Par(); break;
                        case "line": Put("<br>"); break;
                        case "b": st.B = arg != 0; break;
                        case "i": st.I = arg != 0; break;
                        case "plain": st.B = st.I = false; break;
                        case "uc": st.Uc = arg ?? 1; break;
                        case "ansicpg": cp = arg ?? cp; break;
                        case "u":
                            skip = 0;
                            Text((char)(arg < 0 ? arg + 65536 : arg ?? '?'));
                            skip = st.Uc;
                            break;
                        case "tab": case "cell": Text(' '); break;
                        case "emdash": Text('\u2014'); break;
                        case "endash": Text('\u2013'); break;
                        case "bullet": Text('\u2022'); break;
                        case "lquote": Text('\u2018'); break;
                        case "rquote": Text('\u2019'); break;
                        case "ldblquote": Text('\u201C'); break;
                        case "rdblquote": Text('\u201D'); break;
                        default: if (SkippedGroups.Contains(" " + w + " ")) st.Skip = true; break;
                    }
                }
            }
            Flush();
            if (p.Length > 0) Par();
            return html.ToString();
        }

        /// <summary>
        /// Unlike the SubSystems converter, which carries fonts, sizes, colours, tables and images
        /// into the RTF, this always writes one Calibri font at 11 points (fs22 counts half-points)
        /// under code page 1252. Tables and lists come out as plain paragraphs.
        /// </summary>
        public static string HtmlToRtf(string html)
        {
            html = html ?? "";
            var r = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0 Calibri;}}\f0\fs22 ");
            bool content = false, lineStart = true, space = false;
            int bold = 0, italic = 0;

            void Space()
            {
                if (space && !lineStart) r.Append(' ');
                space = false;
            }
            void Char(string s)
            {
                Space();
                lineStart = false;
                content = true;
                foreach (var c in s)
                    r.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? $"\\u{(short)c}?" : c.ToString());
            }
            void Par()
            {
                if (content) r.Append(@"\par ");
                content = false;
                lineStart = true;
                space = false;
            }
            void Toggle(ref int depth, bool open, string word)
            {
                if (!open && depth == 0) return;
                depth += open ? 1 : -1;
                if (depth != (open ? 1 : 0)) return;
                Space();
                r.Append(word).Append(open ? " " : "0 ");
            }

            for (int i = 0; i < html.Length; i++)
            {
                char c = html[i];
                if (c == '<' && html.IndexOf('>', i) is int end && end > i)
                {
                    if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
                    {
                        int e = html.IndexOf("-->", i, StringComparison.Ordinal);
                        i = e < 0 ? html.Length : e + 2;
                        continue;
                    }
                    string tag = html.Substring(i + 1, end - i - 1).Trim();
                    bool close = tag.StartsWith("/");
                    string name = new string(tag.TrimStart('/').TakeWhile(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                    i = end;
                    switch (name)
                    {
                        case "b": case "strong": Toggle(ref bold, !close, @"\b"); break;
                        case "i": case "em": Toggle(ref italic, !close, @"\i"); break;
                        case "br": Space(); r.Append(@"\line "); content = lineStart = true; break;
                        case "p": case "div": case "li": case "tr": case "ul": case "ol": case "table": case "blockquote":
                        case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": Par(); break;
                        case "script": case "style": case "head": case "title":
                            if (close) break;
                            int e = html.IndexOf("</" + name, end, StringComparison.OrdinalIgnoreCase);
                            i = e < 0 ? html.Length : e - 1;
                            break;
                    }
                }
                else if (c == '&' && html.IndexOf(';', i) is int semi && semi > i && semi - i <= 10 && Entity(html.Substring(i + 1, semi - i - 1)) is string ent)
                {
                    Char(ent);
                    i = semi;
                }
                else if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f') space = true;
                else Char(c.ToString());
            }
            return r.Append('}').ToString();
        }

        static bool IsLetter(char c) => c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';

        static string Entity(string e)
        {
            string raw = "&" + e + ";", text = WebUtility.HtmlDecode(raw);
            return text == raw ? null : text;
        }
    }
}
