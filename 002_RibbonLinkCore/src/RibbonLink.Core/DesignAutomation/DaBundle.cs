using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>
    /// Builds the AppBundle a Revit Design Automation add-in ships as:
    ///   PackageContents.xml  product and upgrade codes, runtime requirements for one series
    ///   RibbonLinkDA.addin   the addin manifest with its AddInId
    ///
    /// Kept free of Revit types, so it can be tested.
    /// </summary>
    public static class DaBundle
    {
        /// <summary>The engine-side assembly (<c>DaApplication</c>).</summary>
        public const string Id = "RibbonLinkDA";

        public const string BundleFolder = Id + ".bundle";
        public const string DllName = Id + ".dll";

        /// <summary>The client assembly, shipped beside the engine one.</summary>
        public const string CoreDllName = "RibbonLink.Core.dll";

        public const string AddinName = Id + ".addin";
        public const string ContentsFolder = "Contents";

        /// <summary>The fully-qualified application type.</summary>
        public const string AppClass = "RibbonLink.DA.DaApplication";

        public const string VendorId = "RBBN";

        /// <summary>The bundle's zip file name. The year is in the name because the bundle is built for one
        /// Revit series.</summary>
        public static string ZipName(int year) => $"{Id}.{year.ToString(CultureInfo.InvariantCulture)}.zip";

        /// <summary>The engine per Revit series: "Autodesk.Revit+2022".</summary>
        public static string Engine(int year) => "Autodesk.Revit+" + year.ToString(CultureInfo.InvariantCulture);

        /// <summary>The activity per Revit series. The series is in the name because each activity
        /// runs against one series' engine.</summary>
        public static string Activity(int year) => "RibbonLinkApply" + year.ToString(CultureInfo.InvariantCulture);

        /// <summary>Starts Revit and loads the bundle. The command line is the same for every activity, so it
        /// only has to be known in one place. It names the whole bundle (/al) rather than the assembly.</summary>
        public static string CommandLine => $"$(engine.path)\\\\revitcoreconsole.exe /al \"$(appbundles[{Id}].path)\"";

        /// <summary>PackageContents.xml. SeriesMin equals SeriesMax, so the bundle runs on exactly its own year.</summary>
        public static string PackageContents(int year, string version)
        {
            var series = "R" + year.ToString(CultureInfo.InvariantCulture);
            var description = "ObleDex Link for Design Automation: writes the markups of a ObleDex PDF into a cloud model";
            return Xml(w =>
            {
                w.WriteStartElement("ApplicationPackage");
                w.WriteAttributeString("SchemaVersion", "1.0");
                w.WriteAttributeString("AutodeskProduct", "Revit");
                w.WriteAttributeString("Name", Id);
                w.WriteAttributeString("Description", description);
                w.WriteAttributeString("AppVersion", version);
                w.WriteAttributeString("ProductType", "Application");
                w.WriteAttributeString("Author", "ObleDex");
                w.WriteAttributeString("ProductCode", Braced("product", year));
                w.WriteAttributeString("UpgradeCode", Braced("upgrade", year));

                w.WriteStartElement("CompanyDetails");
                w.WriteAttributeString("Name", "ObleDex");
                w.WriteEndElement();

                w.WriteStartElement("Components");
                w.WriteStartElement("RuntimeRequirements");
                w.WriteAttributeString("OS", "Win64");
                w.WriteAttributeString("Platform", "Revit");
                w.WriteAttributeString("SeriesMin", series);
                w.WriteAttributeString("SeriesMax", series);
                w.WriteEndElement();
                w.WriteStartElement("ComponentEntry");
                w.WriteAttributeString("AppName", Id);
                w.WriteAttributeString("Version", version);
                w.WriteAttributeString("ModuleName", $"./{ContentsFolder}/{AddinName}");
                w.WriteAttributeString("AppDescription", description);
                w.WriteAttributeString("LoadOnCommandInvocation", "False");
                w.WriteAttributeString("LoadOnRevitStartup", "True");
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteEndElement();
            });
        }

        /// <summary>The addin manifest that loads the engine-side addin.</summary>
        public static string AddinManifest(int year) => Xml(w =>
        {
            w.WriteStartElement("RevitAddIns");
            w.WriteStartElement("AddIn");
            w.WriteAttributeString("Type", "DBApplication");
            w.WriteElementString("Name", "ObleDex Link (Design Automation)");
            w.WriteElementString("Assembly", DllName);
            w.WriteElementString("AddInId", Unbraced("addin", year).ToUpperInvariant());
            w.WriteElementString("FullClassName", AppClass);
            w.WriteElementString("VendorId", VendorId);
            w.WriteElementString("VendorDescription", "ObleDex, PDF markup for architecture, engineering and construction");
            w.WriteEndElement();
            w.WriteEndElement();
        });

        /// <summary>The bundle's files in the zip's order.</summary>
        public static IReadOnlyList<BundleEntry> Entries(int year, string version, byte[] dll, byte[] coreDll)
        {
            var root = BundleFolder + "/";
            var contents = root + ContentsFolder + "/";
            return new[]
            {
                new BundleEntry(root + "PackageContents.xml", Utf8(PackageContents(year, version))),
                new BundleEntry(contents + DllName, dll),
                new BundleEntry(contents + CoreDllName, coreDll),
                new BundleEntry(contents + AddinName, Utf8(AddinManifest(year))),
            };
        }

        /// <summary>The bundle zip, written to a stream (so a test writes it without a filesystem).</summary>
        public static void Write(Stream output, int year, string version, byte[] dll, byte[] coreDll)
        {
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var entry in Entries(year, version, dll, coreDll))
                {
                    var made = zip.CreateEntry(entry.Path, CompressionLevel.Optimal);
                    // A fixed date keeps the entries' timestamps the same across rebuilds.
                    made.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var stream = made.Open())
                        stream.Write(entry.Bytes, 0, entry.Bytes.Length);
                }
        }

        /// <summary>Writes the bundle zip into <paramref name="folder"/>; returns its path.</summary>
        public static string WriteFile(string folder, int year, string version, string dllPath, string coreDllPath)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, ZipName(year));
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                Write(file, year, version, File.ReadAllBytes(dllPath), File.ReadAllBytes(coreDllPath));
            return path;
        }

        /// <summary>The files in a bundle zip.</summary>
        public static IReadOnlyList<string> ListFile(string zipPath)
        {
            var names = new List<string>();
            using (var zip = OpenZip(zipPath))
                foreach (var entry in zip.Entries) names.Add(entry.FullName);
            return names;
        }

        /// <summary>When the open fails, the file is disposed, so a failed open cannot leave the handle behind.</summary>
        private static ZipArchive OpenZip(string path)
        {
            var file = new FileStream(path, FileMode.Open, FileAccess.Read);
            try { return new ZipArchive(file, ZipArchiveMode.Read); }
            catch { file.Dispose(); throw; }
        }

        private static byte[] Utf8(string text) => new UTF8Encoding(false).GetBytes(text);

        private static string Xml(Action<XmlWriter> write)
        {
            var text = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = true,
            };
            using (var w = XmlWriter.Create(text, settings)) write(w);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + text + "\r\n";
        }

        /// <summary>A GUID from a fixed name, so every build of this source names the same one.</summary>
        private static string Unbraced(string purpose, int year)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes($"RibbonLinkDA/{purpose}/{year.ToString(CultureInfo.InvariantCulture)}")))
                    .ToString("D");
        }

        private static string Braced(string purpose, int year) =>
            "{" + Unbraced(purpose, year).ToUpperInvariant() + "}";
    }
}
