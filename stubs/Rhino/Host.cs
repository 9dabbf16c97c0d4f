// Stand-in for the Rhino host program (not part of this product): loads the plug-in assembly
// named on the command line, creates its PlugIn and Command classes as Rhino does, calls OnLoad,
// runs the message loop raising Idle, and runs each command name typed on standard input
// ("Exit" ends it).
using System.Reflection;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Host;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: RhinoCommon <plug-in assembly>");
            return 2;
        }

        Application.EnableVisualStyles();
        var ui = new Control();
        ui.CreateControl();
        RhinoApp.UiThread = ui;
        // Exit may come from inside a dialog's own loop, which would survive ending the main one.
        RhinoApp.EndHost = () => Environment.Exit(0);

        var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
        var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        var commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in types.Where(typeof(PlugIn).IsAssignableFrom))
        {
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            var error = string.Empty;
            var code = plugIn.Load(ref error);
            if (code != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {type.Name}: {error}");
                return 1;
            }
        }
        foreach (var type in types.Where(typeof(Command).IsAssignableFrom))
        {
            var command = (Command)Activator.CreateInstance(type);
            commands[command.EnglishName] = command;
        }
        RhinoApp.WriteLine($"{assembly.GetName().Name} loaded: {string.Join(", ", commands.Keys)}");

        Application.Idle += (_, _) => RhinoApp.RaiseIdle();
        // One message to handle, so the loop goes idle (and raises Idle) as soon as it starts.
        ui.BeginInvoke((Action)(() => { }));
        new Thread(() => ReadCommands(ui, commands)) { IsBackground = true }.Start();
        Application.Run();
        return 0;
    }

    /// <summary>Each line typed is a command name, run on the UI thread as Rhino's command line does.</summary>
    private static void ReadCommands(Control ui, Dictionary<string, Command> commands)
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var name = line.Trim();
            if (name.Length == 0)
                continue;
            ui.BeginInvoke((Action)(() => Run(name, commands)));
            if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                return;
        }
    }

    private static void Run(string name, Dictionary<string, Command> commands)
    {
        RhinoApp.WriteLine("Command: " + name);
        if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
            RhinoApp.Exit();
        else if (commands.TryGetValue(name, out var command))
            RhinoApp.WriteLine($"{name}: {command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive)}");
        else
            RhinoApp.WriteLine($"Unknown command: {name}");
    }
}
