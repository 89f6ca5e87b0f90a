using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Auto
{
    // The answers each kind of dialog accepts, in the order they are tried
    public static class AutoDialogAnswers
    {
        /// <summary>
        /// These are the standard Windows dialog result ids for OK, Cancel, No and Close.
        /// </summary>
        public const int Ok = 1;
        public const int Cancel = 2;
        public const int No = 7;
        public const int Close = 8;

        public static IReadOnlyList<int> For(AutoDialogKind kind)
        {
            switch (kind)
            {
                case AutoDialogKind.Task: return new[] { Close, Ok, Cancel, No };
                case AutoDialogKind.Message: return new[] { Ok, Cancel, No };
                default: return new[] { Ok, Cancel };
            }
        }

        // A save prompt: its id mentions saving, or its text mentions both saving and changes
        public static bool IsSavePrompt(string dialogId, string message)
        {
            // A null id or message is treated as empty.
            string id = dialogId ?? string.Empty, text = message ?? string.Empty;
            // The id alone is enough. The text needs both words, as substrings, so "saved" or
            // "unchanged" also count.
            return id.IndexOf("save", StringComparison.OrdinalIgnoreCase) >= 0
                || (text.IndexOf("save", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("change", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // A save prompt is answered No first, then with the dialog's usual answers
        public static IReadOnlyList<int> ForSavePrompt(AutoDialogKind kind)
        {
            System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int> { No };
            // No is never listed twice. A task dialog, for example, gets No, Close, Ok, Cancel.
            foreach (int v in For(kind)) { if (!order.Contains(v)) order.Add(v); }
            return order;
        }
    }

    /// <summary>The kind of dialog a run answers.</summary>
    public enum AutoDialogKind { Task, Message, Other }
}
