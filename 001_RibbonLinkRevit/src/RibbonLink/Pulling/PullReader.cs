using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RibbonLink.Core.Batch;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Pulling;

namespace RibbonLink.Pulling
{
    /// <summary>Runs ribbon.exe for a pull, off the model's main thread: the
    /// replies waiting to be written back, then the read of each source that
    /// needs it.</summary>
    internal static class PullReader
    {
        public static PullReading Read(PullJob job)
        {
            var reading = new PullReading(job);

            // If ribbon.exe cannot be found there is nothing worth running at all.
            RibbonInstall? install = RibbonProcess.Find(out var problem);
            if (install == null) { reading.RibbonProblem = problem; return reading; }

            var files = DiskFiles.Instance;
            var sources = PullSources.Discover(job.Published, job.Folders, files);
            reading.Sources = sources;
            foreach (PullSource source in sources)
                reading.Signatures[source.Key] = PullSources.Signature(source, files);

            // Write the replies back into whatever the sweep found. A reply on a
            // sheet that has no export waiting is not lost: it stays in the queue
            // until it is.
            Flush(install, sources, reading);

            var found = new Dictionary<string, FoundPages>(StringComparer.OrdinalIgnoreCase);
            foreach (PullSource source in sources)
            {
                string signature = PullSources.Signature(source, files);
                // A forced pull reads every source; otherwise only one whose
                // signature has changed is read.
                if (!job.Force && !PullService.Triggers.NeedsPull(source.Key, signature))
                    { reading.Skipped++; continue; }

                reading.Signatures[source.Key] = signature;
                SourceRead read = ReadOne(install, source, files, job, found);
                reading.Reads.Add(read);

                if (!read.Ok)
                    reading.Report.Problems.Add(Path.GetFileName(source.Watched) + ": " + read.Problem);
                else if (read.Unlinked && !source.IsInbox)
                    reading.Report.UnlinkedPdfs.Add(source.Pdf);

                if (read.Ok && read.Pages != null && !source.IsInbox)
                {
                    reading.Report.PagesPlaced      += read.Pages.Resolved;
                    reading.Report.PagesReordered   += read.Pages.Contradicted.Count;
                    if (!read.Unlinked && read.Pages.NotLinked.Count > 0)
                        reading.Report.NotLinked.Add(new PagesNotLinked(source.Pdf, read.Pages.NotLinked));
                }
            }

            reading.Report.SourcesRead    = reading.Reads.Count;
            reading.Report.SourcesSkipped = reading.Skipped;
            reading.Report.ReviewsWaiting = ReviewStore.Queue.Count;
            return reading;
        }

        /// <summary>Write every waiting reply back into the PDF it is against, as
        /// one batch per file. What could not be written stays in the queue, where
        /// the next sweep looks again.</summary>
        private static void Flush(RibbonInstall install, IReadOnlyList<PullSource> sources,
                                  PullReading reading)
        {
            ReviewQueue queue = ReviewStore.Queue;
            IFiles files = DiskFiles.Instance;
            var inWork = new HashSet<string>(sources.Select(s => s.Pdf), StringComparer.OrdinalIgnoreCase);

            foreach (string pdf in queue.Pdfs())
            {
                if (!inWork.Contains(pdf)) continue;
                IReadOnlyList<Review> reviews = queue.Pending(pdf);
                if (reviews.Count == 0) continue;

                // Every selector that points into this document, with its
                // signature before the write.
                var targets = sources.Where(s => string.Equals(s.Pdf, pdf, StringComparison.OrdinalIgnoreCase)).ToList();
                var before = targets.ToDictionary(s => s.Key, s => PullSources.Signature(s, files), StringComparer.OrdinalIgnoreCase);

                string work = Path.Combine(PublishFiles.DefaultFolder(Path.GetTempPath()), "pull",
                                           Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(work);
                    string reviewsFile = Path.Combine(work, Path.GetFileNameWithoutExtension(pdf) + ".review.jsonl");
                    File.WriteAllText(reviewsFile, ReviewQueue.ToLines(ReviewQueue.Compact(reviews)), new System.Text.UTF8Encoding(false));

                    BatchRun ran = RibbonProcess.Run(install, RibbonBatch.Review(pdf, reviewsFile));
                    if (!(ran.Problem == null ? BatchReport.Parse(ran.Stdout).Worked(ran.ExitCode, out var why) : Fail(ran.Problem, out why)))
                    {
                        Log.Write("replies not written into " + pdf + ": " + why);
                        reading.Report.Problems.Add(L.F("{file}: replies not written yet ({problem})",
                                                        ("file", Path.GetFileName(pdf)), ("problem", why)));
                        continue;
                    }

                    queue.Done(pdf, reviews.Count);
                    ReviewStore.Save();
                    reading.Report.ReviewsWritten += reviews.Count;
                    Log.Write(reviews.Count + " replies written into " + pdf);

                    // Writing the replies changed the file but is not an export:
                    // a selector that had not changed before the write is signed
                    // off at its new signature, so the next sweep does not read
                    // it again. One that had changed already keeps its old one.
                    foreach (PullSource source in targets)
                    {
                        if (PullService.Triggers.NeedsPull(source.Key, before[source.Key])) continue;
                        string after = PullSources.Signature(source, files);
                        if (after == null) continue;
                        PullService.Triggers.Seen(source.Key, after);
                        reading.Signatures[source.Key] = after;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("writing replies into " + pdf + " failed: " + ex);
                    reading.Report.Problems.Add(L.F("{file}: replies not written yet ({problem})",
                                                    ("file", Path.GetFileName(pdf)), ("problem", ex.Message)));
                }
                finally
                {
                    TryDelete(work);
                }
            }
        }

        private static bool Fail(string problem, out string why) { why = problem; return false; }

        /// <summary>One selector's read -- and, where its pages are not all
        /// linked, the second, placed read of the same file.</summary>
        private static SourceRead ReadOne(RibbonInstall install, PullSource source, IFiles files,
                                          PullJob job, Dictionary<string, FoundPages> found)
        {
            long ticks = files.Stamp(source.Watched)?.Ticks ?? 0L;
            string work = Path.Combine(PublishFiles.DefaultFolder(Path.GetTempPath()), "pull",
                                       Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                BatchRun first = RibbonProcess.Run(install, RibbonBatch.Marks(source.Pdf, work, source.Markups));
                SourceRead read = Interpret(source, first, work, ticks, out string message);
                if (!read.Ok) return read;

                // Placing is asked for when nothing was linked, or when the run
                // says fewer pages were linked than the file has.
                bool partlyLinked = RibbonBatch.PagesLinked(message, out int linked, out int pages) && linked < pages;
                return (read.Unlinked || partlyLinked)
                    ? Place(install, source, job, found, work, ticks, read)
                    : read.WithPages(PagesOutcome.AllLinked(source.Pdf));
            }
            catch (Exception ex)
            {
                Log.Write("reading " + source.Key + " failed: " + ex);
                return SourceRead.Failed(source, ex.Message);
            }
            finally
            {
                TryDelete(work);
            }
        }

        /// <summary>What one run said back: the sheets it found, or the reason it
        /// could not.</summary>
        private static SourceRead Interpret(PullSource source, BatchRun run, string dir, long ticks, out string message)
        {
            message = null;
            if (run.Problem != null) return SourceRead.Failed(source, run.Problem);

            BatchReport report = BatchReport.Parse(run.Stdout);
            BatchFile file = report.Only;
            message = file?.Message;

            // Skipping a PDF with no markups is success, not a fault.
            if (run.ExitCode == 0 && file != null && file.Status == "skipped")
                return new SourceRead(source, true, file.Message, true, ticks,
                                      System.Array.Empty<SheetReading>());

            if (!report.Worked(run.ExitCode, out string why))
                return SourceRead.Failed(source, why + (run.Stderr.Length > 0 ? " " + First(run.Stderr) : string.Empty));

            // The output it wrote to this run's folder; failing a listed one,
            // the usual name there.
            string listed = file?.Outputs.FirstOrDefault(o => o.EndsWith(".revit.jsonl", StringComparison.OrdinalIgnoreCase));
            string marks = listed == null ? RibbonBatch.MarksFile(dir, source.Pdf)
                                          : (Path.IsPathRooted(listed) ? listed : Path.Combine(dir, listed));
            if (!File.Exists(marks))
                return SourceRead.Failed(source, L.T("ribbon.exe wrote no markups file"));

            MarksFile parsed = MarksFile.Parse(File.ReadAllText(marks, System.Text.Encoding.UTF8));
            // A file that was only partly understood is refused whole.
            if (parsed.BadLines > 0)
                return SourceRead.Failed(source, L.N("{n} line of ribbon.exe's output was not understood",
                                                     "{n} lines of ribbon.exe's output were not understood", parsed.BadLines));

            return new SourceRead(source, true, null, parsed.Sheets.Count == 0, ticks, parsed.Sheets);
        }

        /// <summary>The same file again, this time with its pages put where the
        /// sheets put them. The found pages are asked for once per file and kept,
        /// because the next source of the same file reads the same thing.</summary>
        private static SourceRead Place(RibbonInstall install, PullSource source, PullJob job,
                                        Dictionary<string, FoundPages> found, string dir, long ticks,
                                        SourceRead first)
        {
            string key = PullSources.KeyOf(source.Pdf);
            if (!found.TryGetValue(key, out FoundPages? pages))
            {
                PdfPages? read = PagesReader.Read(install, source.Pdf, Path.Combine(dir, "pages"), out string why);
                if (read == null) Log.Write("pages of " + source.Pdf + " not read: " + why);
                pages = read == null ? null
                    : new FoundPages(PageResolver.Resolve(read, job.Link, job.Records, job.Sheets,
                                                          job.Remembered.Resolution(key)));
                found[key] = pages;
            }
            if (pages == null) return first;

            PageResolution resolution = pages.Resolution;
            PagesOutcome outcome = PagesOutcome.Of(source.Pdf, resolution);
            if (resolution.Resolved.Count == 0) return first.WithPages(outcome);

            // The manifest that puts the resolved pages on their sheets, handed
            // to the second read.
            Publish manifest = LinkManifest.Build(job.Home, job.Link, source.Pdf,
                resolution.Placements(), new Dictionary<string, SheetInput>(), title: null);
            string manifestFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(source.Pdf) + ".place.json");
            File.WriteAllText(manifestFile, PublishFiles.Manifest(manifest), new System.Text.UTF8Encoding(false));

            string placedDir = Path.Combine(dir, "placed");
            Directory.CreateDirectory(placedDir);
            SourceRead placed = Interpret(source, RibbonProcess.Run(install, RibbonBatch.Marks(source.Pdf, placedDir, source.Markups, manifestFile)),
                                         placedDir, ticks, out var _);
            Log.Write(source.Pdf + ": " + resolution.Resolved.Count + " page(s) placed on sheets in memory" +
                      (placed.Ok ? string.Empty : "; read failed: " + placed.Problem));
            return placed.Ok ? placed.WithPages(outcome) : placed;
        }

        /// <summary>The first of the lines, trimmed. Most stderr text is long; the
        /// reason for its being there is in the first line.</summary>
        private static string First(string text)
        {
            string line = text.Split('\n')[0].Trim();
            return line.Length <= 200 ? line : line.Substring(0, 200);
        }

        private static void TryDelete(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
            catch (Exception) { /* a stray temp folder is not worth a warning */ }
        }

        /// <summary>The resolved pages of one file, kept for the rest of the
        /// sweep.</summary>
        private sealed class FoundPages
        {
            public FoundPages(PageResolution resolution) { Resolution = resolution; }
            public PageResolution Resolution { get; }
        }
    }
}
