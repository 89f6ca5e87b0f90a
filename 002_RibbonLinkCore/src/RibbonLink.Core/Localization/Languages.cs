using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Localization
{
    /// <summary>
    /// What the add-in ships, and what it elects when nothing has asked it to.
    ///
    /// <para>
    /// Kept apart from <see cref="Catalog"/> on purpose. A catalogue is a table of one language
    /// and must never have opinions about which language is active — that decision belongs to
    /// <see cref="L"/>, because it is global. So the two must not be folded back together, even
    /// though they are small.
    /// </para>
    /// </summary>
    public static class Languages
    {
        /// <summary>
        /// Revit's own <code>Autodesk.Revit.ApplicationServices.LanguageType</code>, as the words
        /// it is spelled with — already flattened to strings by the adapter, because the host
        /// types need Revit itself. Mapping here rather than against the enum keeps this assembly
        /// free of the dependency for nothing.
        ///
        /// <para>
        /// The unmapped ones fall to English on purpose rather than to a fuzzy guess: a wrong
        /// locale is worse than knowingly untranslated English.
        /// </para>
        /// </summary>
        public static string CodeFor(string revitLanguageType)
            => (revitLanguageType ?? string.Empty).Trim() switch
            {
                "German" => "de",
                "Spanish" => "es",
                "French" => "fr",
                "Italian" => "it",
                "Japanese" => "ja",
                "Korean" => "ko",
                "Chinese_Simplified" => "zh-CN",
                "Chinese_Traditional" => "zh-TW",
                "Brazilian_Portuguese" => "pt-BR",
                "Russian" => "ru",
                "Czech" => "cs",
                "Polish" => "pl",
                "Hungarian" => "hu",
                "English_GB" => "en-GB",
                _ => "en",
            };

        /// <summary>
        /// The catalogues the add-in ships, by tag.
        ///
        /// <para>
        /// Only the language's plural rule (<see cref="PluralRules"/>) is compiled in, so adding
        /// a shipped language that uses an existing rule adds no code.
        /// </para>
        /// </summary>
        public static readonly IReadOnlyList<string> Shipped = new[]
        {
            "de", "es", "fr", "it", "ja", "ko", "zh-CN", "zh-TW", "pt-BR", "ru", "cs", "pl", "hu", "en-GB",
        };
    }
}
