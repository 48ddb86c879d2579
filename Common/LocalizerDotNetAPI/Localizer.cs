/*
 * Loads one gettext .po catalog into an in-memory dictionary and answers lookups from it, falling
 * back to the msgid. Callers set the localizer directory, may look for a product domain that has a
 * catalog, pass that domain and directory to SetDefaultMessageDomain, and then load a language;
 * only after that does Localize return translations. Keys are either the msgid alone or context,
 * U+0004 and msgid, and the reader and the lookups build them the same way. Each language load
 * replaces the whole dictionary rather than merging into it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LocalizerDotNetAPI
{
    /// <summary>
    /// Looks messages up in gettext catalogs, by context and msgid as pgettext does. A catalog is the
    /// .po file &lt;directory&gt;/&lt;language&gt;/&lt;domain&gt;.po, the language being the three-letter code
    /// in lower case ("deu"). With no catalog or no entry the msgid comes back unchanged.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Joins context and msgid into one key; ReadCatalog and Localize(context, msgid) must use
        /// the same character, or contextual lookups miss.
        /// </summary>
        private const char ContextSeparator = '\u0004';

        private static string m_localizerDirectory = "";
        private static string m_domain = "";
        private static string m_domainDirectory = "";
        private static Dictionary<string, string> m_messages = new Dictionary<string, string>();

        public static void SetLocalizerDLLDirectory(string directory)
        {
            m_localizerDirectory = directory ?? "";
        }

        /// <summary>
        /// Finds the first product of <paramref name="products"/> with a catalog for the language under
        /// the "locale" folder beside the localizer; both out values are empty when none has one.
        /// </summary>
        public static void FindProductLocaleDirectory(out string directory, out string domain, string language, string[] products)
        {
            directory = "";
            domain = "";
            string localeDirectory = Path.Combine(m_localizerDirectory, "locale");
            // Products are tried in array order, so an earlier product wins when several have a
            // catalog for the language.
            foreach (string product in products)
            {
                if (File.Exists(CatalogPath(localeDirectory, language, product)))
                {
                    directory = localeDirectory;
                    domain = product;
                    return;
                }
            }
        }

        public static void SetDefaultMessageDomain(string domain, string directory)
        {
            m_domain = domain ?? "";
            m_domainDirectory = directory ?? "";
        }

        /// <summary>
        /// Loads the default domain's catalog for the language; an unknown language leaves no messages.
        /// </summary>
        public static void SetLocaleFromThreeLetterAbbrev(string language)
        {
            // Building a new dictionary and swapping it in at the end means a missing catalog
            // clears the earlier translations instead of keeping them.
            var messages = new Dictionary<string, string>();
            string path = CatalogPath(m_domainDirectory, language, m_domain);
            if (File.Exists(path))
            {
                ReadCatalog(path, messages);
            }
            m_messages = messages;
        }

        public static string Localize(string msgid)
        {
            return Lookup(msgid, msgid);
        }

        public static string Localize(string context, string msgid)
        {
            return Lookup(context + ContextSeparator + msgid, msgid);
        }

        private static string Lookup(string key, string msgid)
        {
            // A null key skips TryGetValue, which would throw, and returns the msgid unchanged.
            return key != null && m_messages.TryGetValue(key, out string translation) ? translation : msgid;
        }

        private static string CatalogPath(string directory, string language, string domain)
        {
            // For example, directory "x/locale", language "DEU" and domain "app" give
            // x/locale/deu/app.po.
            return Path.Combine(directory, (language ?? "").ToLowerInvariant(), domain + ".po");
        }

        private static void ReadCatalog(string path, Dictionary<string, string> messages)
        {
            var fields = new Dictionary<string, StringBuilder>();
            string current = null;
            // gettext leaves out entries flagged fuzzy; the flag comes before the entry it marks.
            bool fuzzy = false;
            bool nextFuzzy = false;
            foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                // The fuzzy test comes before the comment skip below, because the flag line is
                // itself a comment.
                if (line.StartsWith("#,") && line.Contains("fuzzy"))
                {
                    nextFuzzy = true;
                }
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                if (line[0] == '"')
                {
                    // Quoted continuation lines extend the field of the last keyword; any that
                    // come before the first keyword are dropped.
                    if (current != null)
                    {
                        fields[current].Append(Unquote(line));
                    }
                    continue;
                }
                int space = line.IndexOf(' ');
                string keyword = space < 0 ? line : line.Substring(0, space);
                // msgctxt, or msgid without a msgctxt just before it, starts the next entry.
                if (keyword == "msgctxt" || (keyword == "msgid" && current != "msgctxt"))
                {
                    // The collected fields belong to the previous entry, so that entry's own flag
                    // decides whether it is kept, and the flag seen since then moves on to the new
                    // entry. Example: "#, fuzzy" then msgid "a" sets nextFuzzy; the previous entry
                    // is added, fuzzy becomes true, and "a" is dropped when the next entry starts.
                    if (!fuzzy)
                    {
                        AddEntry(fields, messages);
                    }
                    fields.Clear();
                    fuzzy = nextFuzzy;
                    nextFuzzy = false;
                }
                current = keyword;
                // A keyword such as msgstr[1] is stored under its full name, but AddEntry reads
                // only msgstr or msgstr[0].
                fields[keyword] = new StringBuilder(space < 0 ? "" : Unquote(line.Substring(space + 1).Trim()));
            }
            // The last entry has no following keyword to flush it, so it is added here.
            if (!fuzzy)
            {
                AddEntry(fields, messages);
            }
        }

        private static void AddEntry(Dictionary<string, StringBuilder> fields, Dictionary<string, string> messages)
        {
            // An empty msgid, as in the catalog header, adds nothing.
            if (!fields.TryGetValue("msgid", out StringBuilder msgid) || msgid.Length == 0)
            {
                return;
            }
            if (!fields.TryGetValue("msgstr", out StringBuilder msgstr) && !fields.TryGetValue("msgstr[0]", out msgstr))
            {
                return;
            }
            // Untranslated entries are left out, so lookups fall back to the msgid.
            if (msgstr.Length == 0)
            {
                return;
            }
            string key = fields.TryGetValue("msgctxt", out StringBuilder context) ? context.ToString() + ContextSeparator + msgid : msgid.ToString();
            messages[key] = msgstr.ToString();
        }

        private static string Unquote(string text)
        {
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                text = text.Substring(1, text.Length - 2);
            }
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Other escapes, such as \" or \\, keep the escaped character, and a lone trailing
                // backslash stays as it is.
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 't': c = '\t'; break;
                        case 'r': c = '\r'; break;
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
