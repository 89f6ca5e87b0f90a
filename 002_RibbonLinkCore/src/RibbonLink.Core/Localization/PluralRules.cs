using System;

namespace RibbonLink.Core.Localization
{
    /// <summary>
    /// Parsing and plural-form selection for catalogues. Kept as plain functions rather than
    /// behaviour on <see cref="Catalog"/> so the whole thing is testable without loading a
    /// single string.
    /// </summary>
    public static class PluralRules
    {
        /// <summary>
        /// The rule a catalogue declared, or <c>null</c> when it declared none — in which case
        /// the singular form is the only one there is, and plurals fall back to it.
        /// </summary>
        public static PluralRule? Parse(string name) => (name ?? string.Empty).Trim() switch
        {
            "1" => PluralRule.One,
            "0-1" => PluralRule.ZeroOne,
            "none" => PluralRule.None,
            "cs" => PluralRule.Czech,
            "pl" => PluralRule.Polish,
            "ru" => PluralRule.Russian,
            _ => null,
        };

        /// <summary>
        /// How many forms a plural message carries beyond the singular: two for the
        /// three-form languages, one for every other rule.
        /// </summary>
        public static int OtherForms(this PluralRule rule)
            => rule switch
            {
                PluralRule.Czech => 2,
                PluralRule.Polish => 2,
                PluralRule.Russian => 2,
                _ => 1,
            };

        /// <summary>
        /// The form index <paramref name="count"/> selects under this rule: <c>0</c> always
        /// means the singular translation, the rest index the message's own extra forms. A
        /// catalogue that lacks those forms shows the one it has, which beats a raw key.
        /// </summary>
        public static int FormOf(this PluralRule rule, long count)
        {
            // Absolute values, because these rules were written against the grammar of counts
            // and a negative count has no form of its own in any of them.
            var n = count == long.MinValue ? long.MaxValue : Math.Abs(count);

            // The mapping of long.MinValue above avoids Math.Abs, which throws OverflowException
            // on it.
            switch (rule)
            {
                case PluralRule.One:
                    return n == 1 ? 0 : 1;
                case PluralRule.ZeroOne:
                    // Zero takes the singular here, so 0 and 1 share form 0.
                    return n == 0 || n == 1 ? 0 : 1;
                case PluralRule.None:
                    // Every count, 1 included, reads the plural row's first form, never the
                    // singular.
                    return 1;

                // Czech: (n==1 ? 0 : n>=2 && n<=4 ? 1 : 2)
                case PluralRule.Czech:
                    if (n == 1) return 0;
                    // Czech examples: 3 gives 1, while 0 and 5 give 2.
                    return n >= 2 && n <= 4 ? 1 : 2;

                // Polish: (n==1 ? 0 : n%10>=2 && n%10<=4 && (n%100<12 || n%100>14) ? 1 : 2)
                case PluralRule.Polish:
                    if (n == 1) return 0;
                    // Remainders are taken from count, then made absolute. A remainder cannot
                    // overflow Math.Abs, and -22 gives 2 and 22 just as 22 does.
                    var pl10 = Math.Abs(count % 10);
                    var pl100 = Math.Abs(count % 100);
                    // Polish examples: 22 gives 1, 12 gives 2, 0 gives 2.
                    return pl10 >= 2 && pl10 <= 4 && (pl100 < 12 || pl100 > 14) ? 1 : 2;

                // Russian: (n%10==1 && n%100!=11 ? 0 : n%10>=2 && n%10<=4 && (n%100<12 || n%100>14) ? 1 : 2)
                case PluralRule.Russian:
                    var ru10 = Math.Abs(count % 10);
                    var ru100 = Math.Abs(count % 100);
                    // Russian examples: 1, 21 and 101 give 0. 11 gives 2, and 23 gives 1.
                    if (ru10 == 1 && ru100 != 11)
                        return 0;
                    return ru10 >= 2 && ru10 <= 4 && (ru100 < 12 || ru100 > 14) ? 1 : 2;

                default:
                    // Unlisted rules behave like One.
                    return n == 1 ? 0 : 1;
            }
        }
    }

    /// <summary>A catalogue's plural rule.</summary>
    public enum PluralRule { One, ZeroOne, None, Czech, Polish, Russian }
}
