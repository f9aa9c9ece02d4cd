/*
 * Splits the saved text into sections at each header, keeping every section's raw body and a
 * key-to-value map, then walks the template's sections in order, writes saved values into the
 * matching entry lines and appends whatever the map still holds. Template text before the first
 * header, comments and blank lines stay as written, and the result always uses LF line endings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LorsaLio
{
    /// <summary>
    /// Rebuilds a saved configuration in the layout of its template, carrying over the saved values
    /// of every entry the template lists. Unknown entries and sections are appended after the
    /// template's own content unless retaining extra settings is turned off.
    /// </summary>
    internal static class ConfigFormatting
    {
        /// <summary>
        /// Matches a line holding only a bracketed name, allowing trailing spaces, tabs and a CR;
        /// the match stops before the newline, so each section body begins with that newline.
        /// </summary>
        private static readonly Regex Sections = new Regex(@"(?m)^\[([^\]\r\n]+)\][ \t]*\r?$", RegexOptions.Compiled);
        /// <summary>
        /// Lines starting with #, ; or = are never entries, so comments pass through untouched;
        /// group 1 is the key before trimming, group 2 the value up to the end of the line.
        /// </summary>
        private static readonly Regex Entries = new Regex(@"(?m)^([^#;=\r\n][^=\r\n]*?)\s*=[ \t]*([^\r\n]*)", RegexOptions.Compiled);

        internal static string Arrange(string template, string saved, bool retainExtraSettings = true)
        {
            var savedSections = new Dictionary<string, string>(StringComparer.Ordinal);
            var entries = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

            var savedHeaders = Sections.Matches(saved);
            foreach (Match match in savedHeaders)
            {
                // A body runs to the next header further on, or to the end of the text; a repeated
                // section name or key keeps only its last occurrence.
                int bodyStart = match.Index + match.Length;
                int bodyEnd = saved.Length;
                foreach (Match following in savedHeaders)
                    if (following.Index > match.Index) { bodyEnd = following.Index; break; }

                string name = match.Groups[1].Value;
                string savedBody = saved.Substring(bodyStart, bodyEnd - bodyStart);
                savedSections[name] = savedBody;

                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Match entry in Entries.Matches(savedBody))
                    values[entry.Groups[1].Value.Trim()] = entry.Groups[2].Value;
                entries[name] = values;
            }

            var templateHeaders = Sections.Matches(template);
            var result = new StringBuilder();
            // Text before the first template header, or the whole template if it has none, is
            // copied unchanged.
            result.Append(templateHeaders.Count == 0 ? template : template.Substring(0, templateHeaders[0].Index));
            for (int i = 0; i < templateHeaders.Count; i++)
            {
                Match match = templateHeaders[i];
                string name = match.Groups[1].Value;
                int bodyStart = match.Index + match.Length;
                int bodyEnd = i + 1 < templateHeaders.Count ? templateHeaders[i + 1].Index : template.Length;
                string body = template.Substring(bodyStart, bodyEnd - bodyStart);

                Dictionary<string, string> savedValues;
                entries.TryGetValue(name, out savedValues);
                // For example, template "[A]\nx = 1\n" with saved "[A]\nx=5\ny=2\n" gives "[A]\nx
                // = 5\n\n", then the extra "y = 2\n" and a blank line; with retaining off, y is
                // dropped.
                body = Entries.Replace(body, entry =>
                {
                    string key = entry.Groups[1].Value.Trim();
                    string value;
                    if (savedValues == null || !savedValues.TryGetValue(key, out value)) return entry.Value;
                    // Removing each used key leaves only entries the template lacks, which become
                    // the appended extras.
                    savedValues.Remove(key);
                    return key + " = " + value;
                });

                result.Append('[').Append(name).Append(']').Append(body.TrimEnd()).Append("\n\n");
                if (retainExtraSettings && savedValues != null)
                    foreach (KeyValuePair<string, string> entry in savedValues)
                        result.Append(entry.Key).Append(" = ").Append(entry.Value).Append('\n');
                if (retainExtraSettings && savedValues != null && savedValues.Count > 0) result.Append('\n');
                // Sections still in savedSections after the loop are those the template lacks;
                // they keep their raw saved body, comments included.
                savedSections.Remove(name);
            }

            if (retainExtraSettings)
                foreach (KeyValuePair<string, string> orphan in savedSections)
                    result.Append('[').Append(orphan.Key).Append(']').Append(orphan.Value.TrimEnd()).Append("\n\n");
            return result.ToString().Replace("\r\n", "\n");
        }
    }
}
