// Stand-in for the Design Automation engine: unpacks the app bundle, loads the class named by the add-in
// manifest that PackageContents.xml points to, as an IExternalDBApplication, and raises the ready event in the work folder.
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using DesignAutomationFramework;
using RibbonLink.Core.DesignAutomation;

namespace RevitRunner;

public static class Engine
{
    public const int Year = 2027;

    /// <summary>Writes the bundle zip of the built app, with the core library beside it.</summary>
    public static string Bundle(string dll, string folder) =>
        DaBundle.WriteFile(folder, Year, "1.0.0", dll, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dll)), DaBundle.CoreDllName));

    /// <summary>Runs one work item; true when the app reported success.</summary>
    public static bool RunWorkItem(string bundle, string work, string cloud)
    {
        var contents = Path.Combine(Path.GetTempPath(), "RevitRunner", Path.GetFileNameWithoutExtension(bundle) + "-" + Guid.NewGuid().ToString("N"));
        ZipFile.ExtractToDirectory(bundle, contents);
        // The engine follows PackageContents.xml's ModuleName to the add-in's manifest.
        var package = Directory.GetFiles(contents, "PackageContents.xml", SearchOption.AllDirectories).Single();
        var module = (string)XDocument.Load(package).Descendants("ComponentEntry").Single().Attribute("ModuleName");
        var manifest = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(package), module));
        var addIn = XDocument.Load(manifest).Root.Element("AddIn");
        var assembly = Load(Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly")));
        var app = (IExternalDBApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));

        Application.CloudModels = Path.GetFullPath(cloud ?? Path.Combine(work, "cloud"));
        var controlled = Application.Current;
        if (app.OnStartup(controlled) != ExternalDBApplicationResult.Succeeded) return false;
        var before = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = Path.GetFullPath(work);
            bool ok = DesignAutomationBridge.Raise(new DesignAutomationData(controlled, null));
            Console.WriteLine(ok ? "work item succeeded" : "work item failed");
            return ok;
        }
        finally
        {
            Environment.CurrentDirectory = before;
            app.OnShutdown(controlled);
        }
    }

    /// <summary>Loads an add-in assembly; what it references and the runner does not have comes from its own folder.</summary>
    public static Assembly Load(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var candidate = Path.Combine(folder, name.Name + ".dll");
            return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
        };
        // By name, so a host that already has the assembly (a test that references it) keeps its own.
        return AssemblyLoadContext.Default.LoadFromAssemblyName(AssemblyName.GetAssemblyName(Path.GetFullPath(path)));
    }
}
