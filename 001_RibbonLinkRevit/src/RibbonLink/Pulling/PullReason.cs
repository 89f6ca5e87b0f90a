/*
 * What starts a pull: opening, by hand, change, sources, replies, reconnecting.
 */
namespace RibbonLink.Pulling;

internal enum PullReason { Opened, Manual, Changed, Sources, Replies, Reconnected }
