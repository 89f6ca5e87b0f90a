using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Linking
{
	public static class PageResolver
	{
		/// <summary>
		/// A record carrying the file's `/ID` decides this first. The records are the
		/// store's, kept in the order they were written, so the last such record that
		/// fits is the most recent one. Without a matching identifier, a record is taken
		/// only when it is the single one whose pages fit the file.
		/// </summary>
		public static PublishRecord FindRecord(PdfPages pages, IReadOnlyList<PublishRecord> records)
		{
			for (var i = records.Count - 1; i >= 0; i--)
			{
				var record = records[i];
				if (record.Id != null && pages.Id != null &&
					string.Equals(record.Id, pages.Id, StringComparison.OrdinalIgnoreCase) &&
					Fits(record, pages))
					return record;
			}

			PublishRecord found = null;
			foreach (var record in records)
			{
				if (record.Id != null && pages.Id != null)
					continue;

				if (!Fits(record, pages))
					continue;

				if (found != null)
					return null;

				found = record;
			}

			return found;
		}

		/// <summary>
		/// A record is consulted only while the document still has the pages it made,
		/// and every page is weighed against the size it recorded rather than against a
		/// current sheet.
		/// </summary>
		public static bool Fits(PublishRecord record, PdfPages pages)
		{
			if (record.PageCount == 0 || record.PageCount != pages.Pages.Count)
				return false;

			foreach (var page in pages.Pages)
			{
				if (page.Page < 0 || page.Page >= record.PageCount)
					return false;

				var entry = record.Pages[page.Page];
				if (!SizeCheck.Near(page.SeenWidthPt, entry.WidthPt) ||
					!SizeCheck.Near(page.SeenHeightPt, entry.HeightPt))
					return false;
			}

			return true;
		}

		/// <summary>
		/// The sheets the publish record for this document mapped its pages to, leaving
		/// out any page whose own drawing number names another sheet of the set.
		/// </summary>
		public static IReadOnlyDictionary<int, SheetInfo> Published(
			PdfPages pages, IReadOnlyList<PublishRecord> records, IReadOnlyList<SheetInfo> sheets)
		{
			var found = new Dictionary<int, SheetInfo>();
			var record = FindRecord(pages, records);
			if (record == null)
				return found;

			foreach (var page in pages.Pages)
			{
				var sheet = SheetOf(sheets, record.Pages[page.Page].Sheet);
				if (sheet != null && !Contradicts(page, sheet, sheets))
					found[page.Page] = sheet;
			}

			return found;
		}

		/// <summary>
		/// The number on the drawing names the sheet, so a sheet given for a page
		/// cannot stand when the page's number belongs to a different sheet of the set.
		/// </summary>
		public static bool Contradicts(PdfPage page, SheetInfo given, IReadOnlyList<SheetInfo> sheets)
		{
			var number = PageMatcher.Number(page.Number);
			if (number.Length == 0 || number == PageMatcher.Number(given.Number))
				return false;

			var sheet = PageMatcher.ByNumber(page.Number, sheets);
			return sheet != null && !string.Equals(sheet.Uid, given.Uid, StringComparison.Ordinal);
		}

		/// <summary>
		/// The pages the link maps onto a sheet, in document order, with what they lean
		/// on: the publish record this file already is, the sheet a human answered for
		/// in an earlier session, or a drawing number the sheet set carries exactly once.
		/// </summary>
		public static PageResolution Resolve(
			PdfPages pages, string link, IReadOnlyList<PublishRecord> records, IReadOnlyList<SheetInfo> sheets, SavedResolution remembered)
		{
			var blank = pages.Pages.Where(p => !p.IsLinked).OrderBy(p => p.Page).ToList();
			var linked = pages.Pages.Count - blank.Count;

			var resolved = new Dictionary<int, ResolvedPage>();
			var contradicted = new Dictionary<int, PdfPage>();
			var record = FindRecord(pages, records);
			if (record != null)
			{
				foreach (var page in blank)
					Take(resolved, contradicted, page, SheetOf(sheets, record.Pages[page.Page].Sheet), ResolvedBy.PublishRecord, sheets);
			}

			if (remembered != null && remembered.Holds(pages))
				foreach (var page in blank)
				{
					if (resolved.ContainsKey(page.Page))
						continue;

					Take(resolved, contradicted, page, SheetOf(sheets, remembered.Pages[page.Page].Sheet), ResolvedBy.Remembered, sheets);
				}

			var taken = new HashSet<string>(StringComparer.Ordinal);
			foreach (var page in pages.Pages.Where(p => p.IsLinked))
				taken.Add(page.Sheet);

			foreach (var page in resolved.Values)
				taken.Add(page.Sheet.Uid);

			// A drawing number that only one sheet of the set carries maps a page, as
			// long as that sheet is not already taken and the page's size agrees with it.
			foreach (var page in ByNumber(blank.Where(p => !resolved.ContainsKey(p.Page)).ToList(), link, sheets, taken))
				resolved[page.Page.Page] = page;

			var unknown = blank.Where(p => !resolved.ContainsKey(p.Page)).ToList();
			var done = resolved.Values.OrderBy(r => r.Page.Page).ToList();
			return new PageResolution(done, unknown, linked,
				done.Count == 0 ? null : Remember(pages, done),
				contradicted.Values.OrderBy(p => p.Page).ToList());
		}

		private static void Take(
			Dictionary<int, ResolvedPage> into, Dictionary<int, PdfPage> contradicted,
			PdfPage page, SheetInfo sheet, ResolvedBy by, IReadOnlyList<SheetInfo> sheets)
		{
			if (sheet == null)
				return;

			if (Contradicts(page, sheet, sheets))
			{
				contradicted[page.Page] = page;
				return;
			}

			into[page.Page] = new ResolvedPage(page, sheet, by, Check(page, sheet));
		}

		private static SizeCheck Check(PdfPage page, SheetInfo sheet)
		{
			return SizeCheck.Of(page.WidthPt, page.HeightPt, page.Rotate, sheet.Outline, sheet.Titleblock);
		}

		private static SheetInfo SheetOf(IReadOnlyList<SheetInfo> sheets, string uid)
		{
			if (string.IsNullOrEmpty(uid))
				return null;

			foreach (var sheet in sheets)
				if (string.Equals(sheet.Uid, uid, StringComparison.Ordinal))
					return sheet;

			return null;
		}

		private static IEnumerable<ResolvedPage> ByNumber(
			IReadOnlyList<PdfPage> pages, string link, IReadOnlyList<SheetInfo> sheets, ISet<string> taken)
		{
			var choices = new Dictionary<string, List<ResolvedPage>>(StringComparer.Ordinal);
			foreach (var page in pages)
			{
				var match = PageMatcher.Match(page, link, sheets);
				if (match.Sheet == null || match.Strength < MatchStrength.Number)
					continue;

				var number = PageMatcher.Number(page.Number);
				if (sheets.Count(s => PageMatcher.Number(s.Number) == number) != 1)
					continue;

				var size = Check(page, match.Sheet);
				List<ResolvedPage> forSheet;
				if (!choices.TryGetValue(match.Sheet.Uid, out forSheet))
					choices[match.Sheet.Uid] = forSheet = new List<ResolvedPage>();

				forSheet.Add(new ResolvedPage(page, match.Sheet, ResolvedBy.SheetNumber, size));
			}

			foreach (var sheet in choices)
			{
				if (sheet.Value.Count != 1 || taken.Contains(sheet.Key))
					continue;

				if (sheet.Value[0].Size.Kind != SizeKind.Same && sheet.Value[0].Size.Kind != SizeKind.Scaled)
					continue;

				yield return sheet.Value[0];
			}
		}

		private static SavedResolution Remember(PdfPages pages, IReadOnlyList<ResolvedPage> resolved)
		{
			var byPage = resolved.ToDictionary(r => r.Page.Page, r => r.Sheet.Uid);
			var remembered = Enumerable.Repeat(new SavedPage(0, 0, null), pages.Pages.Count).ToArray();
			foreach (var page in pages.Pages)
			{
				if (page.Page < 0 || page.Page >= remembered.Length)
					continue;

				remembered[page.Page] = new SavedPage(page.SeenWidthPt, page.SeenHeightPt,
					byPage.TryGetValue(page.Page, out var sheet) ? sheet : null);
			}

			return new SavedResolution(pages.Id, remembered);
		}
	}
}
