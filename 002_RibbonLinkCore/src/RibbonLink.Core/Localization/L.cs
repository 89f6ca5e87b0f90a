using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace RibbonLink.Core.Localization
{
    /// <summary>
    /// How the add-in words itself. <see cref="T"/> returns the fixed text it is handed,
    /// looked up in the active translation and kept when there is no entry — an untranslated
    /// message is the English exactly as the source wrote it, which is the whole point.
    /// </summary>
    /// <remarks>
    /// A static rather than a constructor parameter on purpose. Many classes produce
    /// messages, and none of them should know what a translation is. The catalogue is the
    /// one thing that decides how the add-in speaks, so it is the one thing that stays global;
    /// everything else stays testable, because the tests never set the catalogue and
    /// therefore always read English.
    /// </remarks>
    public static class L
    {
        /// <summary>
        /// The one global catalogue. Never null: anything the setter refuses to load
        /// becomes English.
        /// </summary>
        private static volatile Catalog _catalog = Catalog.English;

        /// <summary>
        /// A catalogue pinned for one logical flow of control. This is what makes
        /// <see cref="Using(Catalog)"/> safe to call from concurrent code: a plain static
        /// would let two threads read each other's language. It is null on every thread that
        /// has not opted in, so the ordinary case costs one read.
        /// </summary>
        private static readonly AsyncLocal<Catalog> Scoped = new AsyncLocal<Catalog>();

        /// <summary>The catalogue messages are looked up in right now.</summary>
        public static Catalog Current => Scoped.Value ?? _catalog;

        /// <summary>The code of the active language — <c>en</c> when nothing has loaded.</summary>
        public static string Code => Current.Code;

        /// <summary>
        /// Makes <paramref name="code"/> the active language for the rest of the session and
        /// returns what is now active. Anything that cannot be loaded becomes English rather
        /// than an empty catalogue — a half-missing table is never what the caller wanted.
        /// </summary>
        public static Catalog Use(string code) => _catalog = Catalog.Load(code);

        /// <summary>
        /// Activates the language Revit itself is running in, mapped onto a catalogue code.
        /// </summary>
        public static Catalog UseRevitLanguage(string languageType)
            => Use(Languages.CodeFor(languageType));

        /// <summary>
        /// The catalogue for <paramref name="code"/> for every <see cref="T"/> call made in this
        /// flow of control until the returned value is disposed.
        /// </summary>
        public static IDisposable Using(string code) => new Scope(Catalog.Load(code));

        /// <summary>
        /// Runs a block against an already-loaded catalogue on this thread only. Prefer this to
        /// <c>Use</c> whenever the switch is temporary, so a slip cannot strand the wrong
        /// language.
        /// </summary>
        public static IDisposable Using(Catalog catalog) => new Scope(catalog);

        /// <summary>
        /// The translation of <paramref name="english"/>, or the English itself when the
        /// catalogue has nothing for it. The English is what the source says, so an untranslated
        /// message is never empty and never mojibake.
        /// </summary>
        public static string T(string english)
        {
            string[] translated;
            // Element 0 is the singular translation. Plural rows carry their extra forms after it.
            return Current.TryGet(english, out translated) ? translated[0] : english;
        }

        /// <summary>
        /// <see cref="T"/> with the message's own <c>{named}</c> substitutions filled in from
        /// <paramref name="values"/>, formatted invariantly. A placeholder with no value is left
        /// in the text rather than silently blanked — a visible <c>{count}</c> is a far better
        /// report than a hole.
        /// </summary>
        public static string F(string english, params (string name, object value)[] values)
            => Fill(T(english), values);

        /// <summary>
        /// Chooses <paramref name="one"/> or <paramref name="other"/> by the language's own plural
        /// form for <paramref name="n"/>, and returns it with <c>{n}</c> substituted.
        /// </summary>
        /// <remarks>
        /// The thing that makes this worth having over <c>n == 1 ? x : y</c> is that the
        /// alternative is wrong for languages with more than two plural forms; Polish and
        /// Russian have three.
        ///
        /// <para>
        /// The rule lives in the catalogue rather than here.
        /// </para>
        /// </remarks>
        public static string N(string one, string other, long n)
            => NF(one, other, n, Array.Empty<(string, object)>());

        /// <summary>
        /// <see cref="N"/> with further <c>{named}</c> substitutions. Each count form is its own
        /// catalogue key — every plural form gets its own row, because translators localise
        /// per sentence, never per fragment.
        /// </summary>
        public static string NF(string one, string other, long n, params (string name, object value)[] values)
        {
            var cat = Current;
            // With no catalogue entry the English is picked by n == 1, not by the catalogue's
            // rule, since the source only has the two English forms.
            var key = n == 1 ? one : other;

            // Form 0 reads the singular row. Any other form reads the plural row, where form 1 is
            // forms[0], and so on. The index is clamped: Polish n = 5 gives form 2, which reads
            // forms[1], or forms[0] when the row holds only one form.
            var form = cat.Plural.FormOf(n);
            string[] forms;
            if (cat.TryGet(form == 0 ? one : other, out forms))
                key = form == 0 ? forms[0] : forms[Math.Min(form - 1, forms.Length - 1)];

            return Fill(key, values, n);
        }

        /// <summary>
        /// Substitutes <c>{name}</c> in one pass.
        ///
        /// <para>
        /// One pass rather than a chain of <c>Replace</c> calls, because substituted <i>values</i>
        /// are the user's file names and layer names, and a later replace would re-scan them: a
        /// sheet named <c>{path}</c> would then be filled with that path, so one message would
        /// read two different things. Scanning the message once and writing values straight to
        /// the output cannot recurse.
        /// </para>
        /// </summary>
        private static string Fill(
            string text,
            IReadOnlyList<(string name, object value)> values,
            long? count = null)
        {
            // Text without '{' is returned as is, skipping the builder.
            if (text.IndexOf('{') < 0)
                return text;

            var sb = new StringBuilder(text.Length + 16);
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == '{')
                {
                    // end > i + 1 demands a non-empty name. "{}" and a '{' with no closing '}'
                    // (end is -1) are copied literally.
                    var end = text.IndexOf('}', i + 1);
                    string replacement;
                    // An unknown name fails here. Only the '{' is copied and scanning resumes on
                    // the next character, so "{x}" stays in the text intact.
                    if (end > i + 1 && TryValue(text.Substring(i + 1, end - i - 1), values, count, out replacement))
                    {
                        sb.Append(replacement);
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static bool TryValue(string name, IReadOnlyList<(string name, object value)> values, long? count, out string value)
        {
            foreach (var pair in values)
            {
                // Names compare ordinally and the first pair wins, so an explicit "n" value takes
                // precedence over the count.
                if (string.Equals(pair.name, name, StringComparison.Ordinal))
                {
                    value = Format(pair.value);
                    return true;
                }
            }

            // The count form always exposes its number, so a plural row can say how many without
            // every caller having to pass it twice — once to pick the form, once to print it.
            if (count.HasValue && name == "n")
            {
                value = count.Value.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            value = string.Empty;
            return false;
        }

        private static string Format(object value)
            => value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString() ?? string.Empty;

        /// <summary>
        /// Restores whatever was active on this thread before when disposed. A class so the
        /// disposable is one small allocation, taken once per block rather than per message.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private readonly Catalog _before;

            public Scope(Catalog catalog)
            {
                // The previous scoped value is saved so nested scopes unwind to the one outside
                // them. Being AsyncLocal, a value set inside an awaited child flow does not leak
                // back to its caller.
                _before = Scoped.Value;
                Scoped.Value = catalog;
            }

            /// <summary>
            /// Restores exactly what this scope saw on entry, even if that was null, which means
            /// "use the global catalogue".
            /// </summary>
            public void Dispose() => Scoped.Value = _before;
        }
    }
}
