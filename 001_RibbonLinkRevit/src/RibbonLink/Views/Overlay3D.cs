using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Views;
using RibbonLink.Identity;

namespace RibbonLink.Views
{
    /// <summary>
    /// The Red Ribbon markups carried across in 3D, drawn in the views of the model.
    ///
    /// Revit draws a 3D view by asking its DirectContext3D servers to draw, once per frame.
    /// This server walks the copies of the marked elements in each project into one overlay of
    /// line segments, turns that into buffers via <see cref="OverlayBuffers"/>, and draws only
    /// those. The overlay is rebuilt on Idling after a change, never per frame.
    ///
    ///  - CanExecute() answers yes only in 3D views of a document that has an overlay.
    ///  - RenderScene() draws only the flushed geometry, from GPU buffers built once per
    ///    overlay change.
    ///  - Every error is caught there: an exception out of a server is how Revit crashes.
    ///  - The buffers, which hold unmanaged memory, are disposed before the overlay is rebuilt or
    ///    cleared.
    ///
    /// The server is registered once in <see cref="Start"/>; whether Revit asks it is toggled by
    /// putting it into or taking it out of the service's active servers.
    /// </summary>
    internal static class Overlay3D
    {
        private static UIControlledApplication _ui;
        private static MultiServerService _service;
        private static OverlayServer _server;
        /// <summary>
        /// This mirrors whether ServerId was last put into or taken out of the active servers.
        /// </summary>
        private static bool _active;
        private static bool _idling;

        /// <summary>
        /// This fixed id is how SetActive and Stop find this server among the service's servers.
        /// </summary>
        private static readonly Guid ServerId = new Guid("FD967ADD-F3F5-4ECB-832C-C8F86D17FC16");
        private static readonly object Gate = new object();

        /// <summary>
        /// Docs and Dirty are read and written only under Gate.
        /// </summary>
        private static readonly Dictionary<string, DocOverlay> Docs =
            new Dictionary<string, DocOverlay>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Document> Dirty =
            new Dictionary<string, Document>(StringComparer.Ordinal);

        /// <summary>Docs entries by document key: the drawable overlay, and its GPU buffers
        /// built lazily on the first render.</summary>
        private sealed class DocOverlay
        {
            public DocOverlay(IReadOnlyList<OverlayChunk> chunks, (Vec3 Min, Vec3 Max) bounds)
            {
                Chunks = chunks;
                Bounds = bounds;
            }
            public IReadOnlyList<OverlayChunk> Chunks { get; }
            public (Vec3 Min, Vec3 Max) Bounds { get; }
            public Rendered Buffers { get; set; }
        }

        /// <summary>One document's overlay as GPU parts: a vertex and an index buffer per
        /// chunk, positioned, coloured format, drawn as a line list.</summary>
        private sealed class Rendered
        {
            public List<(VertexBuffer Vertices, IndexBuffer indices, int vertexCount, int indexCount, int lineCount)> Parts { get; } =
                new List<(VertexBuffer, IndexBuffer, int, int, int)>();
            public VertexFormat Format { get; } = new VertexFormat(VertexFormatBits.PositionColored);
            public EffectInstance Effect { get; } = new EffectInstance(VertexFormatBits.PositionColored);

            public void Dispose()
            {
                foreach (var part in Parts)
                {
                    part.Vertices.Dispose();
                    part.indices.Dispose();
                }
                Parts.Clear();
                Format.Dispose();
                Effect.Dispose();
            }
        }

        public static void Start(UIControlledApplication ui)
        {
            _ui = ui;
            try
            {
                var service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
                _service = service as MultiServerService;
                if (service == null || _service == null)
                {
                    Log.Write("3D overlay not available: Revit has no DirectContext3D service");
                    return;
                }
                _server = new OverlayServer();
                // The server is added once. Whether Revit calls it is controlled separately by
                // SetActive.
                service.AddServer(_server);
                ui.Idling += OnIdling;
                _idling = true;
                Log.Write("3D overlay server registered");
            }
            catch (Exception ex)
            {
                _server = null;
                Log.Write("3D overlay not available: " + ex.Message);
            }
        }

        public static void Stop()
        {
            try
            {
                // Idling is unsubscribed first, so no rebuild can refill Docs after it is cleared.
                // _idling keeps this to a handler that was actually added.
                if (_ui != null && _idling) _ui.Idling -= OnIdling;
                lock (Gate)
                {
                    foreach (var doc in Docs.Values) doc.Buffers?.Dispose();
                    Docs.Clear();
                    Dirty.Clear();
                }
                SetActive(false);
                // The server is removed only if Start registered it.
                if (_server != null) _service?.RemoveServer(ServerId);
            }
            catch (Exception ex) { Log.Write("3D overlay not shut down cleanly: " + ex.Message); }
            _idling = false;
            _server = null;
            _ui = null;
        }

        /// <summary>Called when markup or a copy changes. The overlay is rebuilt later, on
        /// Idling: a build walks every element of the project, which is too dear to do once for
        /// each of a burst of changes such as a whole commit applying.</summary>
        public static void Refresh(Document doc)
        {
            if (_server == null || _ui == null) return;
            // Entries are keyed by document key, so a burst of changes collapses into one rebuild
            // per document, using the latest Document.
            lock (Gate) Dirty[MarkStore.KeyOf(doc)] = doc;
        }

        /// <summary>The model went: its overlay and its buffers with it.</summary>
        public static void Forget(Document doc)
        {
            lock (Gate)
            {
                var key = MarkStore.KeyOf(doc);
                Dirty.Remove(key);
                if (Docs.TryGetValue(key, out var overlay))
                {
                    overlay.Buffers?.Dispose();
                    Docs.Remove(key);
                }
            }
            // Once the last overlay is gone, the server leaves the active servers.
            SetActive(HasAny());
        }

        private static bool HasAny() { lock (Gate) return Docs.Count > 0; }

        /// <summary>Rebuilds the overlay of each changed document, between commands on the main
        /// thread.</summary>
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            List<Document> changed;
            lock (Gate)
            {
                if (Dirty.Count == 0) return;
                // The changed documents are taken and cleared under the lock, and the rebuilds run
                // outside it. A project walk then never holds Gate, and a Refresh during a rebuild
                // marks the document for the next Idling.
                changed = new List<Document>(Dirty.Values);
                Dirty.Clear();
            }
            foreach (var doc in changed)
            {
                try
                {
                    // The document may have closed between Refresh and this Idling.
                    if (!doc.IsValidObject) continue;
                    Rebuild(doc, sender as UIApplication);
                }
                catch (Exception ex) { Log.Write("3D overlay of " + doc.Title + " not updated: " + ex.Message); }
            }
        }

        private static void Rebuild(Document doc, UIApplication app)
        {
            var key = MarkStore.KeyOf(doc);
            // A project draws its copies in 3D only when the copy mode of its model says so.
            var modes = ModelReader.IsProject(doc) ? UserSettings.Current.ViewsOf(ModelReader.Read(doc).Home) : ViewCopyMode.Off;
            DocOverlay built = null;
            int lines = 0;
            bool had;
            if (ViewModes.In3D(modes))
            {
                var paths = Paths(doc);
                lines = paths.Count;
                var bounds = OverlayBuffers.Bounds(paths);
                // Bounds is empty when there are no paths. built then stays null, the entry is
                // removed, and the server may drop out of the active servers.
                if (bounds.HasValue) built = new DocOverlay(OverlayBuffers.Build(paths, OverlayBuffers.MaxVertices), bounds.Value);
            }
            lock (Gate)
            {
                // This records whether an overlay existed. A document whose 3D copies were just
                // turned off still gets a redraw that clears the old lines.
                had = Docs.TryGetValue(key, out var previous);
                // The old buffers are disposed under Gate, before the entry is replaced.
                // RenderScene flushes under the same lock, so it never draws a disposed buffer.
                previous?.Buffers?.Dispose();
                if (built == null) Docs.Remove(key);
                else Docs[key] = built;
            }
            SetActive(HasAny());
            if (built != null || had)
                Log.Write("3D overlay of " + doc.Title + ": " + (built == null ? "off" : lines + " paths"));
            if (built != null || had) Redraw(doc, app);
        }

        /// <summary>Every detail curve of the markup the copies carry: a path per curve,
        /// coloured as the mark is.</summary>
        private static List<OverlayPath> Paths(Document doc)
        {
            var paths = new List<OverlayPath>();
            foreach (var tagged in ViewCopyFinder.All(doc))
            {
                if (!(doc.GetElement(new ElementId(tagged.Id)) is DetailCurve curve)) continue;
                // Only the low 24 bits are kept as RGB. For example, 0xFF3366CC becomes 0x3366CC.
                uint color = (uint)(tagged.Tag.Color & 0xFFFFFF);
                switch (curve.GeometryCurve)
                {
                    case Line segment:
                        paths.Add(OverlayPath.Line(Vec(segment.GetEndPoint(0)), Vec(segment.GetEndPoint(1)), color));
                        break;
                    // The unbound arc test must precede the general Arc case. A full circle has no
                    // end points, so it is drawn as an ellipse with equal radii over 0 to 2π.
                    case Arc arc when !arc.IsBound:
                        paths.Add(OverlayPath.Ellipse(Vec(arc.Center), Vec(arc.XDirection), Vec(arc.YDirection),
                            arc.Radius, arc.Radius, 0, 2 * Math.PI, color));
                        break;
                    // A bound arc is passed as start, end and the point at normalized parameter
                    // 0.5, which fixes its side and bulge.
                    case Arc arc:
                        paths.Add(OverlayPath.Arc(Vec(arc.GetEndPoint(0)), Vec(arc.GetEndPoint(1)),
                            Vec(arc.Evaluate(0.5, true)), color));
                        break;
                    case Ellipse ellipse:
                        paths.Add(OverlayPath.Ellipse(Vec(ellipse.Center), Vec(ellipse.XDirection), Vec(ellipse.YDirection),
                            ellipse.RadiusX, ellipse.RadiusY,
                            ellipse.IsBound ? ellipse.GetEndParameter(0) : 0,
                            ellipse.IsBound ? ellipse.GetEndParameter(1) : 2 * Math.PI, color));
                        break;
                    // This case catches every other curve type, such as splines, as a tessellated
                    // polyline, so it must stay last.
                    case Curve other:
                        var points = new List<Vec3>();
                        foreach (var p in other.Tessellate()) points.Add(Vec(p));
                        paths.Add(new OverlayPath(points, color));
                        break;
                }
            }
            return paths;
        }

        private static Vec3 Vec(XYZ p) { return new Vec3(p.X, p.Y, p.Z); }

        private static void Redraw(Document doc, UIApplication app)
        {
            var uidoc = app?.ActiveUIDocument;
            // Views are refreshed only when the rebuilt document is the active one.
            if (uidoc == null || !uidoc.Document.Equals(doc)) return;
            try { uidoc.RefreshActiveView(); uidoc.UpdateAllOpenViews(); }
            catch (Exception ex) { Log.Write("3D views not refreshed: " + ex.Message); }
        }

        /// <summary>Puts the server into the service's active servers only while some document
        /// has an overlay to draw; while none does, Revit does not ask it at all.</summary>
        private static void SetActive(bool want)
        {
            // _active is set only after SetActiveServers succeeds, so a failed switch is tried
            // again on the next call with the same wish.
            if (_service == null || _server == null || want == _active) return;
            try
            {
                // The list starts from the current active ids so that other add-ins' servers stay
                // active. Only ServerId is added or removed.
                var ids = new List<Guid>(_service.GetActiveServerIds());
                if (want && !ids.Contains(ServerId)) ids.Add(ServerId);
                else if (!want) ids.Remove(ServerId);
                _service.SetActiveServers(ids);
                _active = want;
                Log.Write("3D overlay " + (want ? "active" : "inactive"));
            }
            catch (Exception ex) { Log.Write("3D overlay could not be " + (want ? "activated" : "deactivated") + ": " + ex.Message); }
        }

        /// <summary>The overlay built for a document, or null when it has none.</summary>
        private static DocOverlay OverlayOf(Document doc)
        {
            lock (Gate) return Docs.TryGetValue(MarkStore.KeyOf(doc), out var overlay) ? overlay : null;
        }

        private static Outline BoxOf(Document doc)
        {
            var overlay = OverlayOf(doc);
            if (overlay == null) return null;
            var (min, max) = overlay.Bounds;
            // The box is padded by 0.1 (Revit internal units, feet) on each side so a flat overlay
            // still gets a box with volume. For example, min (0,0,0) and max (2,3,0) become
            // (-0.1,-0.1,-0.1) and (2.1,3.1,0.1).
            return new Outline(new XYZ(min.X - 0.1, min.Y - 0.1, min.Z - 0.1),
                new XYZ(max.X + 0.1, max.Y + 0.1, max.Z + 0.1));
        }

        /// <summary>Whether the server is registered with Revit and on, the lines it would flush, and
        /// the box Revit would zoom to.</summary>
        public static (bool Available, bool On, int Lines, Vec3? Min, Vec3? Max) Inspect(Document doc)
        {
            var overlay = OverlayOf(doc);
            var bounds = BoxOf(doc);
            int lines = 0;
            if (overlay != null) foreach (var chunk in overlay.Chunks) lines += chunk.LineCount;
            return (_server != null, _active, lines, bounds?.MinimumPoint is XYZ mn ? Vec(mn) : (Vec3?)null,
                bounds?.MaximumPoint is XYZ mx ? Vec(mx) : (Vec3?)null);
        }

        /// <summary>The DirectContext3D server. Registered once per session; while there is no
        /// overlay it is kept out of the active servers, so Revit does not ask it at all.</summary>
        private sealed class OverlayServer : IDirectContext3DServer
        {
            public Guid GetServerId() { return ServerId; }

            public ExternalServiceId GetServiceId()
            {
                return ExternalServices.BuiltInExternalServices.DirectContext3DService;
            }

            public string GetName() { return "Ribbon markups in 3D"; }
            public string GetVendorId() { return "RBBN"; }
            public string GetDescription()
            {
                return "Draws the line work of Red Ribbon markups that are copied into views in the model's 3D views.";
            }

            /// <summary>No specific application or source defined.</summary>
            public string GetApplicationId() { return string.Empty; }
            public string GetSourceId() { return string.Empty; }

            public bool UsesHandles() { return false; }

            /// <summary>
            /// The overlay draws only in the opaque pass.
            /// </summary>
            public bool UseInTransparentPass(View view) { return false; }

            /// <summary>Whether this server draws at all in a view: in 3D views, where there is an
            /// overlay to draw.</summary>
            public bool CanExecute(View view)
            {
                var yes = view is View3D && OverlayOf(view.Document) != null;
                // On is checked first so that uncounted passes cost no more than the flag read.
                if (OverlayCounts.On) OverlayCounts.CanExecute(view, yes);
                return yes;
            }

            /// <summary>The overlay's bounding box, for Zoom to Fit; a non-empty box around no
            /// geometry when there is nothing to draw.</summary>
            public Outline GetBoundingBox(View view)
            {
                if (OverlayCounts.On) OverlayCounts.GetBoundingBox(view);
                // Zoom to Fit is asked in every 3D view. With no overlay it gets a one-unit cube
                // at the origin rather than null.
                return BoxOf(view.Document)
                    ?? new Outline(XYZ.Zero, new XYZ(1, 1, 1));
            }

            /// <summary>Draws the document's overlay in a view, building its GPU buffers on the
            /// first draw. Errors are logged, never thrown.</summary>
            public void RenderScene(View view, DisplayStyle displayStyle)
            {
                int buffers = 0;
                bool skipped = false;
                try
                {
                    var overlay = OverlayOf(view.Document);
                    // Nothing is flushed when the draw context is unavailable. The pass is counted
                    // as skipped.
                    if (overlay == null || !DrawContext.IsAvailable()) { skipped = true; return; }
                    lock (Gate)
                    {
                        // The buffers are built and flushed while holding Gate, the same lock
                        // under which Rebuild, Forget and Stop dispose them. A draw therefore
                        // never sees buffers half-disposed or swapped mid-flush.
                        var gpu = overlay.Buffers ?? (overlay.Buffers = Make(overlay));
                        foreach (var part in gpu.Parts)
                        {
                            DrawContext.FlushBuffer(part.Vertices, part.vertexCount, part.indices, part.indexCount,
                                gpu.Format, gpu.Effect, PrimitiveType.LineList, 0, part.lineCount);
                            buffers++;
                        }
                    }
                }
                catch (Exception ex) { Log.Write("3D overlay not drawn: " + ex.Message); }
                finally { if (OverlayCounts.On) OverlayCounts.RenderScene(view, buffers, skipped); }
            }

            /// <summary>Turns a document's overlay chunks into GPU buffers: one vertex and one index
            /// buffer per chunk, filled once, when the overlay is drawn for the first time after
            /// it was built.</summary>
            private static Rendered Make(DocOverlay overlay)
            {
                var made = new Rendered();
                foreach (var chunk in overlay.Chunks)
                {
                    // The size is the floats per coloured vertex times the chunk's vertex count.
                    // The buffer must be mapped before writing and unmapped before it is flushed.
                    int vertexFloats = VertexPositionColored.GetSizeInFloats() * chunk.VertexCount;
                    var vb = new VertexBuffer(vertexFloats);
                    vb.Map(vertexFloats);
                    var vertices = vb.GetVertexStreamPositionColored();
                    for (int i = 0; i < chunk.VertexCount; i++)
                    {
                        var p = chunk.Positions[i];
                        uint c = chunk.Colors[i];
                        // This unpacks the 24-bit colour. 0x3366CC gives r 0x33, g 0x66, b 0xCC,
                        // and a transparency of 0 makes it opaque.
                        var colour = new ColorWithTransparency((c >> 16) & 0xFF, (c >> 8) & 0xFF, c & 0xFF, 0);
                        vertices.AddVertex(new VertexPositionColored(new XYZ(p.X, p.Y, p.Z), colour));
                    }
                    vb.Unmap();

                    // This size, the shorts per line times the line count, is also stored as the
                    // index count that FlushBuffer receives.
                    int indexShorts = IndexLine.GetSizeInShortInts() * chunk.LineCount;
                    var ib = new IndexBuffer(indexShorts);
                    ib.Map(indexShorts);
                    var lines = ib.GetIndexStreamLine();
                    for (int i = 0; i < chunk.LineCount; i++)
                        lines.AddLine(new IndexLine(chunk.Lines[2 * i], chunk.Lines[2 * i + 1]));
                    ib.Unmap();
                    made.Parts.Add((vb, ib, chunk.VertexCount, indexShorts, chunk.LineCount));
                }
                return made;
            }
        }
    }
}
