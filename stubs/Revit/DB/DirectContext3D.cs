// Stand-in for the Revit API (Autodesk.Revit.DB.DirectContext3D and .ExternalService): the
// DirectContext3D service with its servers, the buffers a server fills, and a draw context that
// records what was flushed. DirectContext3DHost.Draw is the view redraw: it asks each active server.
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB
{
    public class DisplayStyle { }

    /// <summary>Revit's side of drawing a view: every active DirectContext3D server is asked
    /// whether it draws there, for its box, and to render.</summary>
    public static class DirectContext3DHost
    {
        /// <summary>What the last redraw of each view flushed: buffers and lines.</summary>
        public static Dictionary<ElementId, (int Buffers, int Lines)> Drawn { get; } = new Dictionary<ElementId, (int, int)>();

        public static void Draw(View view)
        {
            if (view == null) return;
            var service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            DrawContext.Begin();
            foreach (var server in service.Active.OfType<IDirectContext3DServer>())
            {
                if (!server.CanExecute(view)) continue;
                server.GetBoundingBox(view);
                server.RenderScene(view, new DisplayStyle());
            }
            Drawn[view.Id] = DrawContext.End();
        }
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public sealed class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId DirectContext3DService = new ExternalServiceId(new Guid("4e0e1d4a-1e4a-4b7c-8d6d-0c5f1e3d3d3d"));
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public class ExternalService
    {
        protected readonly Dictionary<Guid, IExternalServer> Servers = new Dictionary<Guid, IExternalServer>();

        public void AddServer(IExternalServer server)
        {
            if (Servers.ContainsKey(server.GetServerId())) throw new Exceptions.ArgumentException("The server is already registered.");
            Servers[server.GetServerId()] = server;
        }

        public void RemoveServer(Guid id)
        {
            if (!Servers.Remove(id)) throw new Exceptions.ArgumentException("No such server.");
        }

        public bool IsRegisteredServerId(Guid id) => Servers.ContainsKey(id);
    }

    public class MultiServerService : ExternalService
    {
        private List<Guid> _active = new List<Guid>();

        public IList<Guid> GetActiveServerIds() => _active.Where(Servers.ContainsKey).ToList();

        public void SetActiveServers(IList<Guid> ids)
        {
            if (ids.Any(id => !Servers.ContainsKey(id))) throw new Exceptions.ArgumentException("A server is not registered.");
            _active = ids.ToList();
        }

        internal IEnumerable<IExternalServer> Active => GetActiveServerIds().Select(id => Servers[id]).ToList();
    }

    public static class ExternalServiceRegistry
    {
        private static readonly MultiServerService DirectContext3D = new MultiServerService();

        public static ExternalService GetService(ExternalServiceId id) =>
            id == ExternalServices.BuiltInExternalServices.DirectContext3DService ? DirectContext3D : null;
    }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : ExternalService.IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool UseInTransparentPass(View view);
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    [Flags]
    public enum VertexFormatBits { Position = 1, Normal = 2, Colored = 4, PositionColored = 5, PositionNormal = 3, PositionNormalColored = 7 }

    public enum PrimitiveType { TriangleList, LineList, PointList }

    public sealed class VertexFormat : IDisposable
    {
        public VertexFormat(VertexFormatBits bits) { }
        public void Dispose() { }
    }

    public sealed class EffectInstance : IDisposable
    {
        public EffectInstance(VertexFormatBits bits) { }
        public void Dispose() { }
    }

    public sealed class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { }
    }

    public sealed class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color) { Position = position; }
        public XYZ Position { get; }
        public static int GetSizeInFloats() => 4;
    }

    public sealed class IndexLine
    {
        public IndexLine(int index0, int index1) { Index0 = index0; Index1 = index1; }
        public int Index0 { get; }
        public int Index1 { get; }
        public static int GetSizeInShortInts() => 2;
    }

    public sealed class VertexBuffer : IDisposable
    {
        internal readonly List<VertexPositionColored> Vertices = new List<VertexPositionColored>();

        public VertexBuffer(int sizeInFloats) { }
        public void Map(int size) { }
        public void Unmap() { }
        public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored(Vertices);
        public void Dispose() => Vertices.Clear();
    }

    public sealed class VertexStreamPositionColored
    {
        private readonly List<VertexPositionColored> _into;
        internal VertexStreamPositionColored(List<VertexPositionColored> into) { _into = into; }
        public void AddVertex(VertexPositionColored vertex) => _into.Add(vertex);
    }

    public sealed class IndexBuffer : IDisposable
    {
        internal readonly List<IndexLine> Lines = new List<IndexLine>();

        public IndexBuffer(int sizeInShortInts) { }
        public void Map(int size) { }
        public void Unmap() { }
        public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine(Lines);
        public void Dispose() => Lines.Clear();
    }

    public sealed class IndexStreamLine
    {
        private readonly List<IndexLine> _into;
        internal IndexStreamLine(List<IndexLine> into) { _into = into; }
        public void AddLine(IndexLine line) => _into.Add(line);
    }

    /// <summary>The draw context of one redraw: it counts what servers flush.</summary>
    public static class DrawContext
    {
        [ThreadStatic] private static (int Buffers, int Lines)? _drawing;

        public static bool IsAvailable() => _drawing != null;

        public static void FlushBuffer(VertexBuffer vertices, int vertexCount, IndexBuffer indices, int indexCount,
            VertexFormat format, EffectInstance effect, PrimitiveType type, int start, int primitiveCount)
        {
            if (_drawing is not { } d) throw new Exceptions.InvalidOperationException("Nothing is being drawn.");
            if (indices.Lines.Any(l => l.Index0 >= vertices.Vertices.Count || l.Index1 >= vertices.Vertices.Count))
                throw new Exceptions.ArgumentException("An index is past the vertices.");
            _drawing = (d.Buffers + 1, d.Lines + primitiveCount);
        }

        internal static void Begin() => _drawing = (0, 0);

        internal static (int, int) End()
        {
            var drawn = _drawing ?? (0, 0);
            _drawing = null;
            return drawn;
        }
    }
}
