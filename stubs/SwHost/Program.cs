// Stand-in for the CAD host program (not the real CAD system): it loads the add-in named first on
// the command line and connects it, then, in order, opens each document file (*.json) named and
// clicks each menu item named, e.g. SwHost.exe KeyShot11SwAddIn.dll Robot.json Render
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublish;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Type addinType = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes().First(t => typeof(ISwAddin).IsAssignableFrom(t));
        ISwAddin addin = (ISwAddin)Activator.CreateInstance(addinType);
        SldWorks app = new SldWorks();
        if (!addin.ConnectToSW(app, 1))
        {
            Console.Error.WriteLine("The add-in did not connect.");
            return 1;
        }
        foreach (string arg in args.Skip(1))
        {
            if (arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                app.OpenDoc(arg);
            else
                app.ClickMenuItem(arg);
        }
        addin.DisconnectFromSW();
        return 0;
    }
}
