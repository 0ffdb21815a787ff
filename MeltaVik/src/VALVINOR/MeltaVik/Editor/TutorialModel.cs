/*
 * Edits the model text with regular expressions rather than an XML parser: it removes elements,
 * sets root attributes and appends a Guide before the closing root tag.
 */
using System;
using System.Text.RegularExpressions;

namespace VALVINOR.MeltaVik.Editor {

    /// <summary>
    /// Prepares a sample model for a tutorial: the sample's timeline and any guide element are taken out,
    /// a new guide element is added, and the title and PLC name are set on the root element.
    ///
    /// Works on the XML text of the model's <c>&lt;MeltaVik&gt;</c> document.
    /// </summary>
    public static class TutorialModel {

        /// <summary>The sample's model text with Timeline out, Guide set to <paramref name="guide"/> (the attribute value, e.g. <c>SingleAgent</c>) and Title/Plc from the assignment.</summary>
        public static string FromSample(string text, string guide, string title, string plc) {
            // Removes each Timeline element together with the line break and indentation before
            // it; an empty one ends at its own />, any other at the first closing tag.
            string t = Regex.Replace(text, "\\r?\\n[ \\t]*<Timeline\\b(?:[^>]*?/>|[\\s\\S]*?</Timeline>)", "");
            // Only self-closing Guide elements are removed.
            t = Regex.Replace(t, "\\r?\\n[ \\t]*<Guide\\b[^>]*/>", "");
            t = Attr(t, "Title", title);
            t = Attr(t, "Plc", plc);
            string nl = t.Contains("\r\n") ? "\r\n" : "\n";
            int close = t.LastIndexOf("</MeltaVik>", StringComparison.Ordinal);
            if (close < 0) throw new FormatException("not a MeltaVik model (no </MeltaVik>)");
            // The new Guide is indented by two spaces and ends with the document's own line
            // ending, found above.
            return t.Substring(0, close) + "  <Guide Show=\"" + guide + "\" Open=\"true\" />" + nl + t.Substring(close);
        }

        /// <summary>Sets an attribute of the document's root element, adding it when it is not there; an empty value is left alone.</summary>
        private static string Attr(string t, string name, string value) {
            if (string.IsNullOrEmpty(value)) return t;
            Match m = Regex.Match(t, "<MeltaVik\\b(?:[^>\"']|\"[^\"]*\"|'[^']*')*>");
            if (!m.Success) return t;
            string tag = m.Value;
            // Escapes the characters that would break a double-quoted attribute.
            string safe = value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;");
            // The leading whitespace keeps a name such as SubTitle from matching Title.
            string pattern = "\\s" + name + "=\"[^\"]*\"";
            string newTag = Regex.IsMatch(tag, pattern)
                ? Regex.Replace(tag, pattern, " " + name + "=\"" + safe.Replace("$", "$$") + "\"")
                : tag.Insert(tag.Length - 1, " " + name + "=\"" + safe + "\"");
            return t.Substring(0, m.Index) + newTag + t.Substring(m.Index + m.Length);
        }
    }
}
