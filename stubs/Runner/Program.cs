// Stand-in for Revit's part of a run (Revit, and the Design Automation engine): loads an add-in
// the way Revit does, from its manifest, and drives it. Usage:
//   RevitRunner bundle <RibbonLinkDA.dll> <out folder>
//   RevitRunner da <bundle zip> <work folder> [--cloud <folder of cloud models>]
//   RevitRunner addin <RibbonLink.addin> [model.json ...]   then user actions on stdin (Session.cs)
namespace RevitRunner;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            switch (args.FirstOrDefault())
            {
                case "bundle" when args.Length == 3:
                    Console.WriteLine(Engine.Bundle(args[1], args[2]));
                    return 0;
                case "da" when args.Length >= 3:
                    return Engine.RunWorkItem(args[1], args[2], Option(args, "--cloud")) ? 0 : 1;
                case "addin" when args.Length >= 2:
                    var session = new Session(args[1]);
                    foreach (var model in args.Skip(2)) session.Do("open " + model);
                    session.Run(Console.In);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: RevitRunner bundle <RibbonLinkDA.dll> <out folder>\n" +
                                            "       RevitRunner da <bundle zip> <work folder> [--cloud <folder>]\n" +
                                            "       RevitRunner addin <RibbonLink.addin> [model.json ...]");
                    return 2;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    internal static string Option(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}
