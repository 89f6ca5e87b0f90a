/*
 * Reads translation catalogs written in a small TOML subset and wraps them as catalogs looked up
 * by English text. CatalogText.Parse walks the lines and tracks the current table header. TryKey,
 * TryValue and TryString read each entry, passing one position index by ref from step to step.
 * Unreadable lines are recorded as problem strings and are not thrown. Catalog.FromText adds
 * checks on the [meta] entries. Load finds an embedded resource by code and falls back to the
 * built-in English catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RibbonLink.Core.Localization
{
    /// <summary>
    /// A catalog file's strings and metadata, before the file is judged as a whole.
    /// </summary>
    public sealed class CatalogText
    {
        /// <summary>
        /// A repeated meta key silently keeps its last value, unlike Strings.
        /// </summary>
        public Dictionary<string, string> Meta { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an English key to its translated forms; on a duplicate key the first value wins and
        /// the second is reported.
        /// </summary>
        public Dictionary<string, string[]> Strings { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public List<string> Problems { get; } = new List<string>();

        /// <summary>Reads the small TOML dialect the catalogs are written in: comments,
        /// `[meta]`, `[strings]`, basic and literal strings, and arrays. Enough for what
        /// the catalog files say; every other line is listed as a problem.</summary>
        public static CatalogText Parse(string text)
        {
            var result = new CatalogText();
            // Normalising line endings keeps a trailing \r out of the values before Trim runs.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            // Empty means no valid table yet, either before any header or after an unknown one.
            var table = string.Empty;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // A '#' starts a comment only at the start of a line here; a comment after a value
                // is accepted by TryValue.
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    table = line.TrimEnd();
                    // Headers must match exactly, so "[meta] # note" or "[ meta ]" is reported as
                    // unknown.
                    if (!(table == "[meta]" || table == "[strings]"))
                    {
                        result.Problems.Add("line " + (i + 1) + ": unknown table " + table);
                        // Clearing the table makes each line under an unknown header report "a
                        // value outside a table", so those lines do not fall into the previous
                        // table.
                        table = string.Empty;
                    }
                    continue;
                }
                int pos = 0;
                // TryKey leaves pos just past '=' and any spaces, which is where TryValue starts
                // reading.
                if (!TryKey(line, ref pos, out string key, out string why)
                    || !TryValue(line, ref pos, out string[] value, out why))
                {
                    result.Problems.Add("line " + (i + 1) + ": " + why);
                    continue;
                }
                if (table == "[meta]")
                    result.Meta[key] = string.Join(",", value);
                else if (table == "[strings]")
                {
                    if (result.Strings.ContainsKey(key))
                        result.Problems.Add("line " + (i + 1) + ": \"" + key + "\" is there twice");
                    else
                        result.Strings[key] = value;
                }
                else
                    result.Problems.Add("line " + (i + 1) + ": a value outside a table");
            }
            return result;
        }

        /// <summary>
        /// A bare key runs up to '=' or whitespace. A quoted key follows string rules, so escapes
        /// work in it.
        /// </summary>
        static bool TryKey(string line, ref int pos, out string key, out string why)
        {
            key = string.Empty;
            if (line[pos] == '"' || line[pos] == '\'')
            {
                if (!TryString(line, ref pos, out key, out why)) return false;
            }
            else
            {
                int start = pos;
                while (pos < line.Length && line[pos] != '=' && !char.IsWhiteSpace(line[pos])) pos++;
                key = line.Substring(start, pos - start);
            }
            SkipSpaces(line, ref pos);
            if (pos >= line.Length || line[pos] != '=') { why = "no = after the key"; return false; }
            pos++;
            SkipSpaces(line, ref pos);
            why = string.Empty;
            return true;
        }

        /// <summary>
        /// Array items must be strings, so nested arrays fail. Commas are skipped only when
        /// present, so ["a" "b"] and a trailing comma are both accepted.
        /// </summary>
        static bool TryValue(string line, ref int pos, out string[] values, out string why)
        {
            values = new string[0];
            if (pos >= line.Length) { why = "no value"; return false; }
            if (line[pos] == '[')
            {
                pos++;
                var items = new List<string>();
                while (true)
                {
                    SkipSpaces(line, ref pos);
                    if (pos >= line.Length) { why = "an array that is not closed"; return false; }
                    if (line[pos] == ']') { pos++; break; }
                    if (!TryString(line, ref pos, out string item, out why)) return false;
                    items.Add(item);
                    SkipSpaces(line, ref pos);
                    if (pos < line.Length && line[pos] == ',') pos++;
                }
                values = items.ToArray();
            }
            else
            {
                if (!TryString(line, ref pos, out string single, out why)) return false;
                values = new[] { single };
            }
            SkipSpaces(line, ref pos);
            // After the value only spaces and a comment may follow.
            if (pos < line.Length && line[pos] != '#') { why = "something after the value"; return false; }
            why = string.Empty;
            return true;
        }

        static void SkipSpaces(string line, ref int pos)
        {
            while (pos < line.Length && (line[pos] == ' ' || line[pos] == '\t')) pos++;
        }

        /// <summary>
        /// Double-quoted strings take escapes. In single-quoted strings a backslash is kept as an
        /// ordinary character.
        /// </summary>
        static bool TryString(string line, ref int pos, out string value, out string why)
        {
            value = string.Empty;
            why = string.Empty;
            if (pos >= line.Length || (line[pos] != '"' && line[pos] != '\''))
            {
                why = "a string was expected";
                return false;
            }
            char quote = line[pos++];
            var text = new StringBuilder();
            while (pos < line.Length)
            {
                char c = line[pos++];
                if (c == quote) { value = text.ToString(); return true; }
                // Given the text a\n, 'a\n' yields a, a backslash and n, while "a\n" yields a and
                // a newline.
                if (c != '\\' || quote == '\'') { text.Append(c); continue; }
                // A backslash at the end of the line leaves the loop and is reported as an
                // unclosed string.
                if (pos >= line.Length) break;
                char e = line[pos++];
                switch (e)
                {
                    case 'b': text.Append('\b'); break;
                    case 't': text.Append('\t'); break;
                    case 'n': text.Append('\n'); break;
                    case 'f': text.Append('\f'); break;
                    case 'r': text.Append('\r'); break;
                    case '"': text.Append('"'); break;
                    case '\\': text.Append('\\'); break;
                    case 'u':
                    case 'U':
                    {
                        int n = e == 'u' ? 4 : 8;
                        if (pos + n > line.Length
                            || !int.TryParse(line.Substring(pos, n),
                                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                        { why = "a bad \\" + e + " escape"; return false; }
                        // Code points above 10FFFF, surrogate halves, and negative values from
                        // eight hex digits such as FFFFFFFF make ConvertFromUtf32 throw, and that
                        // is reported as a bad escape.
                        try { text.Append(char.ConvertFromUtf32(code)); }
                        catch (ArgumentOutOfRangeException) { why = "a bad \\" + e + " escape"; return false; }
                        // The digits are consumed only after they were accepted.
                        pos += n;
                        break;
                    }
                    default: why = "an unknown escape \\" + e; return false;
                }
            }
            why = "a string that is not closed";
            return false;
        }
    }

    public sealed class Catalog
    {
        /// <summary>
        /// Embedded catalogs are named this prefix plus the code plus ".toml".
        /// </summary>
        const string ResourcePrefix = "RibbonLink.Catalogs.";
        readonly Dictionary<string, string[]> _strings;

        Catalog(string code, string name, PluralRule plural, bool variantOfEnglish,
                Dictionary<string, string[]> strings, IReadOnlyList<string> problems)
        {
            Code = code;
            Name = name;
            Plural = plural;
            VariantOfEnglish = variantOfEnglish;
            _strings = strings;
            Problems = problems;
        }

        /// <summary>The catalog standing in for no file at all: nothing to translate
        /// into English.</summary>
        public static Catalog English { get; } = new Catalog(
            "en", "English", PluralRule.One, false,
            new Dictionary<string, string[]>(StringComparer.Ordinal),
            new string[0]);

        public string Code { get; }
        public string Name { get; }
        public PluralRule Plural { get; }
        public bool VariantOfEnglish { get; }
        /// <summary>What the file could not be trusted on, for the diagnostics.</summary>
        public IReadOnlyList<string> Problems { get; }
        /// <summary>
        /// Also counts entries that TryGet rejects as untranslated.
        /// </summary>
        public int Count => _strings.Count;
        public IEnumerable<string> Keys => _strings.Keys;

        public bool TryGet(string english, out string[] forms)
        {
            // Succeeds only when there is at least one form and no form is empty. For ["", "x"] it
            // returns false, so an empty form means the string is untranslated.
            if (_strings.TryGetValue(english, out forms) && forms.Length > 0)
                return forms.All(f => f.Length > 0);
            return false;
        }

        /// <summary>Reads one catalog's text, saying what was wrong with it. A bad catalog
        /// does not stop anything: what was wrong is kept in its problems.</summary>
        public static Catalog FromText(string code, string text)
        {
            CatalogText parsed = CatalogText.Parse(text);
            var problems = new List<string>(parsed.Problems);
            // An empty or missing name falls back to the code.
            string name = parsed.Meta.TryGetValue("name", out string n) && n.Length > 0 ? n : code;
            PluralRule? plural = PluralRules.Parse(
                parsed.Meta.TryGetValue("plural", out string p) ? p : null);
            // A missing plural does not stop loading. The enum's default value is used and the
            // problem is recorded.
            if (plural == null) problems.Add("[meta] plural is missing or unknown");
            // Only the exact value "en" marks the catalog as a variant of English.
            bool variant = parsed.Meta.TryGetValue("variant_of", out string v) && v == "en";
            return new Catalog(code, name, plural.GetValueOrDefault(), variant, parsed.Strings, problems);
        }

        /// <summary>The catalogs compiled into this assembly, by code.</summary>
        public static IReadOnlyList<string> EmbeddedCodes()
        {
            var codes = new List<string>();
            foreach (string resource in typeof(Catalog).Assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                    || !resource.EndsWith(".toml", StringComparison.Ordinal)) continue;
                // Strips the prefix and extension, so "RibbonLink.Catalogs.de.toml" gives "de".
                codes.Add(resource.Substring(ResourcePrefix.Length,
                    resource.Length - ResourcePrefix.Length - ".toml".Length));
            }
            // Ordinal sorting gives the same order on every machine and culture.
            codes.Sort(StringComparer.Ordinal);
            return codes;
        }

        public static string EmbeddedText(string code)
        {
            using (Stream stream = typeof(Catalog).Assembly.GetManifestResourceStream(
                ResourcePrefix + code + ".toml"))
            {
                // GetManifestResourceStream returns null for a name it does not hold. The caller
                // sees that as no catalog.
                if (stream == null) return null;
                // This StreamReader overload still detects a byte order mark, so a BOM is stripped
                // if present.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                    return reader.ReadToEnd();
            }
        }

        public static Catalog Load(string code)
        {
            // Load never returns null. English needs no file.
            if (string.IsNullOrEmpty(code) || code == "en") return English;
            string text = EmbeddedText(code);
            // An unknown code falls back to English. A catalog that has problems is still
            // returned, and its Problems list shows them.
            return text == null ? English : FromText(code, text);
        }
    }
}
