/*
 * Builds throwaway install and plug-in state in the real HKCU hive, the user's roaming AppData and
 * a fresh temp folder, and removes it on Dispose. Every test writes to the same Software\McNeel
 * key and AppData folder, so the assembly-wide attribute turns off parallel test runs. Run calls
 * Program.Main in-process with the console redirected, so tests see what a command-line user would
 * see.
 */
using System.Reflection;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PridaRio.Tests;

/// <summary>
/// A user's machine as PridaRio finds it: Rhino installs registered in HKCU with the Yak stand-in
/// in their System folder, plug-in keys, Yak packages and plug-in folders. Removed on Dispose.
/// </summary>
internal sealed class RhinoSandbox : IDisposable
{
    /// <summary>
    /// A new GUID per sandbox gives each one its own temp root, so leftovers from one sandbox never
    /// collide with the next.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "pridario-" + Guid.NewGuid().ToString("N"));
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// For each version, creates an install folder containing System\Yak.exe copied from the test
    /// output, and writes an InstallPath value under that version's Install key. Rhino(version)
    /// later expects RhinoDetector.Detect to report that install.
    /// </summary>
    public RhinoSandbox(params int[] versions)
    {
        foreach (var v in versions)
        {
            var install = Path.Combine(Root, "Rhino " + v);
            Directory.CreateDirectory(Path.Combine(install, "System"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Yak.exe"), Path.Combine(install, "System", "Yak.exe"));
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\McNeel\Rhinoceros\{v}.0\Install");
            key.SetValue("InstallPath", install);
        }
    }

    /// <summary>
    /// Single throws unless Detect reports exactly one install with that version, so a missing or
    /// duplicated registration fails fast.
    /// </summary>
    public RhinoInstallInfo Rhino(int version) => RhinoDetector.Detect().Single(r => r.Version == version);

    public string Key(int version, string guid) => $@"Software\McNeel\Rhinoceros\{version}.0\Plug-Ins\{guid}";

    /// <summary>
    /// Writes Name and Organization on the plug-in key and FileName on its PlugIn subkey. It
    /// returns the key path relative to HKCU, the form KeyExists and the assertions take.
    /// </summary>
    public string Plugin(int version, string guid, string name, string org, string file)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key(version, guid));
        key.SetValue("Name", name);
        key.SetValue("Organization", org);
        using var plugIn = key.CreateSubKey("PlugIn");
        plugIn.SetValue("FileName", file);
        return Key(version, guid);
    }

    /// <summary>A package as `yak install` leaves it; returns the path of its .rhp.</summary>
    public string Package(int version, string id, string authors, string rhp)
    {
        // Every package gets version 1.0.0 and a manifest with a single author.
        var folder = Path.Combine(AppData, "McNeel", "Rhinoceros", "packages", $"{version}.0", id, "1.0.0");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "manifest.yml"), $"name: {id}\nversion: 1.0.0\nauthors:\n- {authors}\n");
        return WriteRhp(Path.Combine(folder, rhp));
    }

    public string WriteRhp(string path, string? copyOf = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // copyOf overwrites any existing file; otherwise the file gets the three-character text
        // rhp, so it exists but is not an assembly.
        if (copyOf != null) System.IO.File.Copy(copyOf, path, true);
        else System.IO.File.WriteAllText(path, "rhp");
        return path;
    }

    public static bool KeyExists(string path)
    {
        // Checks HKCU only, since every key the sandbox writes lives there.
        using var key = Registry.CurrentUser.OpenSubKey(path);
        return key != null;
    }

    /// <summary>Runs the program's Main as its user does, returning the exit code and what it printed.</summary>
    public static (int Code, string Output) Run(params string[] args)
    {
        // Main is looked up as a non-public static method and invoked with the args array as its
        // single parameter. Both console streams go to one writer, so error text appears in Output
        // too.
        var main = typeof(PridaRio.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        // The finally block restores the console even when Main throws; Invoke wraps such an
        // exception in a TargetInvocationException.
        try { return ((int)main.Invoke(null, [args])!, output.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    public void Dispose()
    {
        // Deletes the whole Software\McNeel tree, not only the keys this sandbox created, and then
        // both folders. Passing throwOnMissingSubKey false lets Dispose succeed when nothing was
        // created.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\McNeel", throwOnMissingSubKey: false);
        foreach (var folder in new[] { Root, Path.Combine(AppData, "McNeel") })
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }
}
