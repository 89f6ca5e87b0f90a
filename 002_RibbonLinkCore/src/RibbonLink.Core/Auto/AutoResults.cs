using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Identity;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Auto
{
    /// <summary>
    /// What each step of an auto script reports, as JSON. One line per step.
    /// </summary>
    public static class AutoResults
    {
        /// <summary>
        /// One log line: the step, its kind, the time and the outcome, followed by the step's own fields.
        /// A failure carries its reason; a field never replaces one of the leading keys.
        /// </summary>
        public static string Line(DateTimeOffset at, int n, AutoStep step, StepResult result, JObject fields)
        {
            // The leading keys are set before any field is copied in, so they come first in the
            // line and take precedence over fields.
            var o = new JObject
            {
                ["n"] = n,
                ["step"] = step.Text,
                ["kind"] = KindName(step.Kind),
                ["at"] = AutoLog.Time(at),
                ["result"] = result.State == StepState.Failed ? "failed: " + AutoLog.OneLine(result.Reason) : AutoLog.Ok,
            };
            foreach (var property in fields.Properties())
            {
                // Fields are appended only under names not already taken, so "n", "step", "kind",
                // "at" and "result" always keep their values. A key already present with a JSON
                // null value is not overwritten either, because the indexer returns a null token
                // rather than C# null. The clone keeps this line from sharing tokens with the
                // caller's fields.
                if (o[property.Name] == null) o[property.Name] = property.Value.DeepClone();
            }
            // Formatting.None keeps the whole object on one line. A failure reason goes through
            // OneLine for the same purpose, so each step stays one line of the log.
            return o.ToString(Formatting.None);
        }

        /// <summary>The step kind in snake_case, keeping "3D" together.</summary>
        public static string KindName(AutoStepKind kind)
        {
            var raw = kind.ToString();
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                // An upper-case letter after the first position starts a new word, except a 'D'
                // right after '3'. Digits never split. "AwaitLink" gives "await_link", and
                // "Draw3DBox" gives "draw3d_box". Runs of capitals split letter by letter, so
                // "PdfURL" gives "pdf_u_r_l".
                if (i > 0 && char.IsUpper(raw[i]))
                {
                    // Since i > 0 here, Substring(i - 1, 2) always stays inside the string.
                    if (raw[i] == 'D' && raw.Substring(i - 1, 2) == "3D") { }
                    else builder.Append('_');
                }
                builder.Append(char.ToLowerInvariant(raw[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// The summary line of a pull: the time, the model when one is given, and the pull's own fields.
        /// </summary>
        public static string PullLine(DateTimeOffset at, AutoPullRow r, string model = null)
        {
            // "at" comes first, then "model" only when one is given, so a summary without a model
            // has no "model" key at all.
            var o = new JObject { ["at"] = AutoLog.Time(at) };
            if (model != null) o["model"] = model;
            o.Merge(Pull(null, r));
            // Pull(null, r) always sets "wanted" to null, and Merge adds it because the key is
            // absent here. It is removed so the summary carries only what the pull did. "at" and
            // "model" are set first, and Pull writes neither key, so the merge cannot replace
            // them.
            o.Remove("wanted");
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// The model a pull asked, named by its file alone, without its folder. Anything up to the first
        /// <c>0x1</c> in the key is left out.
        /// </summary>
        public static string ModelName(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var cut = key.IndexOf('\u0001');
            string path = key.Substring(cut + 1);
            var slash = path.LastIndexOfAny(new[] { '\\', '/' });
            string name = slash < 0 ? path : path.Substring(slash + 1);
            // A key ending in a slash, or one with nothing after the 0x1, yields null rather than
            // "".
            return name.Length == 0 ? null : name;
        }

        /// <summary>
        /// Each page of the link table, numbered from 1. A page counts as selected only when a sheet was found for it.
        /// </summary>
        public static IReadOnlyList<AutoLinkPage> LinkPages(LinkTable table)
        {
            // Page.Page is counted from 0 and is written from 1. A row marked selected with no
            // sheet found is reported as not selected.
            return table.Rows.Select(r => new AutoLinkPage(
                r.Page.Page + 1, r.ReadNumber, r.ReadName,
                r.Sheet?.Uid, r.Sheet?.Number,
                r.Strength.ToString(), r.Size.Kind.ToString(),
                r.Selected && r.Sheet != null)).ToList();
        }

        /// <summary>The markups a revision step read, as its own object.</summary>
        public static JObject Marks(IReadOnlyList<AutoSheetRef> sheets, IReadOnlyList<AutoMarkRow> marks)
        {
            // The object is parsed back from the JSON text of MarksJson, so callers such as
            // Changed get their own object to add keys to, shaped exactly like that output.
            return JObject.Parse(AutoOutputs.MarksJson(sheets, marks));
        }

        /// <summary>A pull: what was asked, each source read, and what was written.</summary>
        public static JObject Pull(string wanted, AutoPullRow r)
        {
            return new JObject
            {
                ["wanted"] = wanted,
                ["reason"] = r.Reason,
                ["pulled"] = r.Pulled,
                ["text"] = r.Text,
                ["sources"] = new JArray(r.Sources.Select(s => new JObject
                {
                    ["pdf"] = s.Pdf, ["markups"] = s.Markups, ["ok"] = s.Ok, ["problem"] = s.Problem,
                })),
                ["written"] = r.Written,
                ["removed"] = r.Removed,
                ["unchanged"] = r.Unchanged,
                ["keptNewer"] = r.KeptNewer,
                ["reviewsWritten"] = r.ReviewsWritten,
                ["reviewsWaiting"] = r.ReviewsWaiting,
                ["pagesPlaced"] = r.PagesPlaced,
                ["problems"] = new JArray(r.Problems),
                ["toLink"] = new JArray(r.ToLink),
            };
        }

        /// <summary>The link table of a PDF, page by page.</summary>
        public static JObject Link(string pdf, bool byNumber, IReadOnlyList<AutoLinkPage> pages, int linked,
            bool recorded, string text)
        {
            return new JObject
            {
                ["pdf"] = pdf,
                ["byNumber"] = byNumber,
                ["linked"] = linked,
                ["recorded"] = recorded,
                ["text"] = text,
                ["pages"] = new JArray(pages.Select(p => new JObject
                {
                    ["page"] = p.Page, ["number"] = p.Number, ["name"] = p.Name,
                    ["sheetUid"] = p.SheetUid, ["sheetNumber"] = p.SheetNumber,
                    ["strength"] = p.Strength, ["size"] = p.Size, ["selected"] = p.Selected,
                })),
            };
        }

        /// <summary>
        /// After a review step: the mark, its sheet, its status and tag counts, the hosts it is
        /// queued for, and any failure.
        /// </summary>
        public static JObject Review(string nm, string sheet, string status, string text, bool connected,
            IReadOnlyList<string> queuedFor, string tagStatus, int tagReplies, int tagWords, string failure)
        {
            return new JObject
            {
                ["nm"] = nm, ["sheetUid"] = sheet, ["status"] = status, ["text"] = text,
                ["connected"] = connected,
                ["queuedFor"] = new JArray(queuedFor),
                ["tagStatus"] = tagStatus, ["tagReplies"] = tagReplies, ["tagWords"] = tagWords,
                ["failure"] = failure,
            };
        }

        /// <summary>
        /// After <c>select</c>: the active view, what is selected, and the zoom and mark boxes.
        /// <c>contains</c> says whether the mark's box lies inside the zoom, and is null when either is missing.
        /// </summary>
        public static JObject Shown(string nm, string sheet, AutoViewRef active,
            IReadOnlyList<long> selected, IReadOnlyList<string> selectedNms,
            IReadOnlyList<long> elements, Rect? zoom, Rect? box)
        {
            var o = new JObject
            {
                ["nm"] = nm,
                ["sheetUid"] = sheet,
                ["activeView"] = View(active),
                ["selected"] = new JArray(selected),
                ["selectedNms"] = new JArray(selectedNms),
                ["elements"] = new JArray(elements),
            };
            o["zoom"] = zoom.HasValue ? Box(zoom.Value) : null;
            o["markBox"] = box.HasValue ? Box(box.Value) : null;
            // "contains" is null unless both boxes are present. The test uses a tolerance of 1e-06
            // on the box edges.
            o["contains"] = zoom.HasValue && box.HasValue ? (bool?)AutoChecks.Contains(zoom.Value, box.Value, 1e-06) : null;
            return o;
        }

        /// <summary>After <c>draw</c>: what was drawn, on which sheet and where.</summary>
        public static JObject Drawn(string kind, string sheet, string sheetUid, long element, string uid,
            bool sendDrawn, string nm, string text, string revision, Pt at)
        {
            // "at" is written as a two-item array [U, V].
            return new JObject
            {
                ["drawn"] = kind,
                ["sheet"] = sheet,
                ["sheetUid"] = sheetUid,
                ["element"] = element,
                ["uid"] = uid,
                ["sendDrawn"] = sendDrawn,
                ["nm"] = nm,
                ["text"] = text,
                ["revision"] = revision,
                ["at"] = new JArray { at.U, at.V },
            };
        }

        /// <summary>
        /// After a delete: the mark, its sheet, how many elements went, and whether the change
        /// settled while connected.
        /// </summary>
        public static JObject Deleted(string nm, string sheet, string sheetUid, int elements, bool settled,
            bool connected)
        {
            return new JObject
            {
                ["nm"] = nm, ["sheet"] = sheet, ["sheetUid"] = sheetUid, ["elements"] = elements,
                ["settled"] = settled, ["connected"] = connected,
            };
        }

        /// <summary>After <c>undo</c>: what was undone, the counts before and after, and what went and came back.</summary>
        public static JObject Undo(IReadOnlyList<string> undone, string operation, int before, int after,
            IReadOnlyList<string> gone, IReadOnlyList<string> back)
        {
            return new JObject
            {
                ["undone"] = new JArray(undone), ["operation"] = operation,
                ["before"] = before, ["after"] = after, ["gone"] = new JArray(gone), ["back"] = new JArray(back),
            };
        }

        /// <summary>After <c>await_link</c>.</summary>
        public static JObject LinkState(bool connected, string ribbon, int version, string pipe, long ms)
        {
            return new JObject
            {
                ["connected"] = connected, ["ribbon"] = ribbon, ["version"] = version,
                ["pipe"] = pipe, ["ms"] = ms,
            };
        }

        /// <summary>
        /// "already" says the central path existed before the step, in which case nothing new was
        /// made.
        /// </summary>
        public static JObject MadeCentral(string path, bool already)
        {
            return new JObject { ["central"] = path, ["already"] = already };
        }

        public static JObject MadeLocal(string local, string central, string kind, string home, bool recordRemoved,
            string projectNumber, string skipped)
        {
            return new JObject
            {
                ["local"] = local, ["central"] = central, ["modelKind"] = kind, ["home"] = home,
                ["recordRemoved"] = recordRemoved, ["projectNumber"] = projectNumber, ["skipped"] = skipped,
            };
        }

        /// <summary>After <c>images</c>.</summary>
        public static JObject Images(IReadOnlyDictionary<string, string> files, IReadOnlyList<string> missing)
        {
            return new JObject
            {
                ["images"] = new JObject(files.Select(kv => new JProperty(kv.Key, kv.Value))),
                ["missing"] = new JArray(missing),
            };
        }

        /// <summary>After <c>cloud_model</c>.</summary>
        public static JObject CloudModel(bool opened, bool inCloud, string kind, string home, string expectedHome,
            string title, bool workshared, string failure)
        {
            return new JObject
            {
                ["opened"] = opened, ["inCloud"] = inCloud, ["modelKind"] = kind, ["home"] = home,
                ["expectedHome"] = expectedHome, ["title"] = title, ["workshared"] = workshared,
                ["failure"] = failure,
            };
        }

        /// <summary>After <c>sync_to_central</c>.</summary>
        public static JObject Synced(bool synced, string central, string skipped)
        {
            return new JObject { ["synced"] = synced, ["central"] = central, ["skipped"] = skipped };
        }

        /// <summary>After <c>worksharing</c>.</summary>
        public static JObject Worksharing(bool workshared, string kind, string home, string central,
            string cannotLink, string writeReason, string skipped)
        {
            return new JObject
            {
                ["workshared"] = workshared, ["modelKind"] = kind, ["home"] = home, ["central"] = central,
                ["cannotLink"] = cannotLink, ["writeReason"] = writeReason, ["skipped"] = skipped,
            };
        }

        /// <summary>
        /// After <c>edit</c>: the sheet and view being edited, what is edited there, and whether the model has unsaved changes.
        /// </summary>
        public static JObject Edit(string sheet, string sheetUid, string view, string viewType, string edit,
            long element, bool dirty)
        {
            return new JObject
            {
                ["sheet"] = sheet, ["sheetUid"] = sheetUid, ["view"] = view, ["viewType"] = viewType,
                ["edit"] = edit, ["element"] = element, ["dirty"] = dirty,
            };
        }

        /// <summary>After <c>save</c>: the path that was saved and whether it had unsaved changes before and after.</summary>
        public static JObject Saved(string path, bool dirtyBefore, bool dirtyAfter)
        {
            return new JObject { ["path"] = path, ["dirtyBefore"] = dirtyBefore, ["dirtyAfter"] = dirtyAfter };
        }

        /// <summary>After <c>publishes</c>.</summary>
        public static JObject Publishes(IReadOnlyList<AutoAnswered> answers)
        {
            return new JObject
            {
                ["count"] = answers.Count(a => a.Sent),
                ["publishes"] = new JArray(answers.Select(a => new JObject
                {
                    ["pdf"] = a.Pdf,
                    ["sheets"] = new JArray(a.Sheets),
                    ["sent"] = a.Sent,
                    ["at"] = AutoLog.Time(a.At),
                })),
            };
        }

        /// <summary>After <c>cloud</c>: the cloud's style and revision, and whether it was new or already there.</summary>
        public static JObject Cloud(bool revisionClouds, string uid, int? sequence, string description, bool created)
        {
            return new JObject
            {
                ["style"] = revisionClouds ? "revision" : "arcs",
                ["revisionUid"] = uid,
                ["sequence"] = sequence,
                ["description"] = description,
                ["created"] = created,
            };
        }

        /// <summary>After <c>hide_review_sheets</c>.</summary>
        public static JObject Hidden(bool hide, IReadOnlyList<AutoHiddenSheet> sheets)
        {
            return new JObject
            {
                ["hide"] = hide,
                ["sheets"] = new JArray(sheets.Select(s => new JObject
                {
                    ["number"] = s.Number, ["uid"] = s.Uid,
                    ["elements"] = s.Elements, ["hidden"] = s.Hidden,
                    ["copies"] = s.Copies, ["copiesHidden"] = s.CopiesHidden,
                })),
            };
        }

        /// <summary>After <c>remove_review_sheets</c>.</summary>
        public static JObject Removed(int before, int elements, int copies, int sheets, IReadOnlyList<string> skipped, int after)
        {
            return new JObject
            {
                ["before"] = before, ["elements"] = elements, ["copies"] = copies,
                ["sheets"] = sheets, ["skipped"] = new JArray(skipped), ["after"] = after,
            };
        }

        /// <summary>After <c>published</c>.</summary>
        public static JObject Published(string pdf, IReadOnlyList<AutoSheetRef> sheets,
            IReadOnlyList<string> leftOut)
        {
            return new JObject
            {
                ["pdf"] = pdf,
                ["sheets"] = new JArray(sheets.Select(s => s.Number)),
                ["leftOut"] = new JArray(leftOut),
            };
        }

        /// <summary>After <c>measured</c>: the folder, the sheets measured and those left out.</summary>
        public static JObject Measured(string folder, IReadOnlyList<string> sheets, IReadOnlyList<string> leftOut)
        {
            return new JObject
            {
                ["folder"] = folder,
                ["sheets"] = new JArray(sheets),
                ["leftOut"] = new JArray(leftOut),
            };
        }

        /// <summary>
        /// What a revision step reads back, with the marks that changed, came and went. For each mark that went,
        /// <c>left</c> is how many of its elements are still there, or 0 when none are known.
        /// </summary>
        public static JObject Changed(IReadOnlyList<AutoSheetRef> sheets, IReadOnlyList<AutoMarkRow> marks,
            AutoRevDiff diff, IReadOnlyDictionary<string, int> elementsLeft)
        {
            var o = Marks(sheets, marks);
            o["changed"] = new JArray(diff.Changed);
            o["came"] = new JArray(diff.Came);
            o["gone"] = new JArray(diff.Gone.Select(g =>
            {
                // A mark missing from elementsLeft reports 0, the same as a mark whose elements
                // are all gone.
                int left;
                return new JObject
                {
                    ["nm"] = g.Nm, ["elements"] = g.Elements,
                    ["left"] = elementsLeft.TryGetValue(g.Nm, out left) ? left : 0,
                };
            }));
            return o;
        }

        /// <summary>After <c>quiet</c>.</summary>
        public static JObject Quiet(int before, IReadOnlyList<AutoAnswered> answers, double seconds)
        {
            // Quiet reuses the Publishes object and adds the count taken before and the seconds
            // watched. "count" still counts only the sent answers.
            var o = Publishes(answers);
            o["before"] = before;
            o["watched"] = seconds;
            return o;
        }

        /// <summary>After <c>review_folder</c>.</summary>
        public static JObject ReviewFolder(string folder, bool exists, IReadOnlyList<string> pdfs,
            IReadOnlyList<string> folders, bool removeDeleted, AutoPullRow pull)
        {
            var o = new JObject
            {
                ["folder"] = folder, ["exists"] = exists,
                ["pdfs"] = new JArray(pdfs), ["folders"] = new JArray(folders),
                ["removeDeleted"] = removeDeleted,
            };
            // The "pull" key is always present and holds a JSON null when no pull ran, so readers
            // can rely on it existing.
            if (pull == null) o["pull"] = JValue.CreateNull();
            else
            {
                var p = Pull(null, pull);
                // As in PullLine, the always-null "wanted" is dropped from the nested pull.
                p.Remove("wanted");
                o["pull"] = p;
            }
            return o;
        }

        private static JToken View(AutoViewRef v)
        {
            // A missing active view is written as a JSON null rather than omitting "activeView".
            return v == null
                ? (JToken)JValue.CreateNull()
                : new JObject { ["name"] = v.Name, ["type"] = v.Type, ["uid"] = v.Uid };
        }

        private static JArray Box(Rect r)
        {
            // The order is min U, min V, max U, max V, and "zoom" and "markBox" both use it.
            return new JArray { r.MinU, r.MinV, r.MaxU, r.MaxV };
        }

        /// <summary>
        /// One sheet group of the pane.
        /// </summary>
        /// <param name="Number">The sheet number as the pane shows it.</param>
        /// <param name="Uid">The sheet's uid, when one was found.</param>
        /// <param name="Header">The line above the rows.</param>
        /// <param name="Message">"" when there are rows, otherwise the line that says why there are none.</param>
        /// <param name="Rows">Every row the pane would show for this group.</param>
        public sealed record PaneSheet(
            string Number,
            string Uid,
            string Header,
            string Message,
            IReadOnlyList<PaneRow> Rows);

        /// <summary>
        /// After <c>pane</c>: the pane's rows grouped by sheet, the pull line, what is left to link and the copy setting.
        /// </summary>
        public static JObject Pane(IReadOnlyList<PaneSheet> sheets, string pullLine,
            IReadOnlyList<string> toLink, CopySetting copy)
        {
            return new JObject
            {
                ["sheets"] = new JArray(sheets.Select(s =>
                {
                    return new JObject
                    {
                        ["number"] = s.Number,
                        ["uid"] = s.Uid,
                        ["header"] = s.Header,
                        ["message"] = s.Message,
                        ["rows"] = new JArray(s.Rows.Select(r =>
                        {
                            return new JObject
                            {
                                ["nm"] = r.Nm,
                                ["kind"] = r.Kind,
                                ["subject"] = r.Subject,
                                ["author"] = r.Author,
                                ["status"] = r.Status,
                                ["statusText"] = r.StatusText,
                                ["comment"] = r.Comment,
                                ["replies"] = r.Replies,
                                ["words"] = r.Thread.Count(t => !String.IsNullOrWhiteSpace(t.Text)),
                                ["sync"] = r.Sync.ToString(),
                                ["syncText"] = r.SyncText,
                                ["drawnInRevit"] = r.DrawnInRevit,
                            };
                        })),
                    };
                })),
                ["rows"] = sheets.Sum(s => s.Rows.Count),
                ["pullLine"] = pullLine,
                ["toLink"] = new JArray(toLink),
                ["copy"] = copy == null ? (JToken)JValue.CreateNull() : new JObject
                {
                    ["home"] = copy.Home,
                    ["sent"] = copy.Sent,
                    ["text"] = copy.Text,
                    ["button"] = copy.Button,
                },
            };
        }
    }
}
