using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Auto
{
    // The report of one run: the sheet's uid, number and name, its outline
    // in feet, the title block, the RFA on disk, the template used, whether
    // the RFA was reused, and what was done to the template's view.
    public sealed record AutoPortraitReport(
        string Uid,
        string Number,
        string Name,
        Rect Outline,
        string TitleBlock,
        string Rfa,
        string Template,
        bool Reused,
        AutoPortraitDraw Draw
    );

    // What was done to the template's view: the actions one by one, and
    // every leftover, with its box in feet where it has one.
    public sealed record AutoPortraitDraw(
        string View,
        IReadOnlyList<AutoClearAction> Actions,
        int LeftoverCount,
        IReadOnlyList<AutoLeftover> Leftovers
    )
    {
        /// <summary>
        /// An action counts only when its text equals one of the AutoPortrait names exactly, case
        /// included; any other action is in none of the three.
        /// </summary>
        public int Removed => Count(AutoPortrait.Removed);
        public int Moved => Count(AutoPortrait.Moved);
        public int Refused => Count(AutoPortrait.Refused);

        private int Count(string action)
        {
            var n = 0;
            // Actions is walked again on every read; nothing is cached.
            foreach (AutoClearAction a in Actions) if (a.Action == action) n++;
            return n;
        }
    }
}
