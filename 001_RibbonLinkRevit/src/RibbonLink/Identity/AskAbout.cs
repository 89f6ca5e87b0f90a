/*
 * Three choices of when to ask: never, only if unclaimed, or always.
 */
namespace RibbonLink.Identity;

internal enum AskAbout { Nothing, IfNothingElseTakesIt, Always }
