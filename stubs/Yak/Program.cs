// Stand-in for Rhino's package manager Yak.exe, which ships with the Rhino host and is not part of
// this product. It does the real work on the per-user packages folder
// <ApplicationData>/McNeel/Rhinoceros/packages/<N>.0, N taken from the "Rhino N" folder that holds
// this program's System folder:
//   list                 prints "<id> (<version>)" per installed package
//   install <file.yak>   unpacks the .yak (a zip with manifest.yml) into <id>/<version>/
//                        in place of any installed version of <id>: one version per package
//   uninstall <id>       removes <id>/
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Yak;

internal static class Program
{
    private static int Main(string[] args)
    {
        var packages = PackagesFolder();
        if (packages == null)
        {
            Console.Error.WriteLine("Yak: cannot tell the Rhino version from this program's folder.");
            return 1;
        }

        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "list":
                if (Directory.Exists(packages))
                    foreach (var package in Directory.GetDirectories(packages).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                        foreach (var version in Directory.GetDirectories(package).Where(v => File.Exists(Path.Combine(v, "manifest.yml"))))
                            Console.WriteLine($"{Path.GetFileName(package)} ({Path.GetFileName(version)})");
                return 0;

            // In this stub install only unpacks a local .yak file; the real Yak can also take a
            // package name and download it from the package server.
            case "install" when args.Length == 2:
                return Install(args[1], packages);

            case "uninstall" when args.Length == 2:
                var folder = Path.Combine(packages, args[1]);
                if (args[1].IndexOfAny(['/', '\\']) >= 0 || !Directory.Exists(folder))
                {
                    Console.Error.WriteLine($"Yak: package {args[1]} is not installed.");
                    return 1;
                }
                Directory.Delete(folder, recursive: true);
                Console.WriteLine($"Uninstalled {args[1]}");
                return 0;

            // Only list, install and uninstall are handled here; the real Yak has further commands
            // such as search, build and push, which this stub rejects with the usage text and exit
            // code 2.
            default:
                Console.Error.WriteLine("usage: yak list | install <file.yak> | uninstall <id>");
                return 2;
        }
    }

    private static string? PackagesFolder()
    {
        var system = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
        var match = Regex.Match(Path.GetFileName(Path.GetDirectoryName(system)) ?? string.Empty, @"^Rhino (\d+)$");
        return match.Success
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "McNeel", "Rhinoceros", "packages", match.Groups[1].Value + ".0")
            : null;
    }

    private static int Install(string yakFile, string packages)
    {
        try
        {
            using var zip = ZipFile.OpenRead(yakFile);
            var manifest = zip.GetEntry("manifest.yml");
            if (manifest == null)
            {
                Console.Error.WriteLine("Yak: the package has no manifest.yml.");
                return 1;
            }
            string text;
            using (var reader = new StreamReader(manifest.Open()))
                text = reader.ReadToEnd();
            var name = Field(text, "name");
            var version = Field(text, "version");
            if (name == null || version == null || name.IndexOfAny(['/', '\\']) >= 0 || version.IndexOfAny(['/', '\\']) >= 0)
            {
                Console.Error.WriteLine("Yak: manifest.yml needs a name and a version.");
                return 1;
            }

            var package = Path.Combine(packages, name);
            var target = Path.Combine(package, version);
            if (Directory.Exists(package))
                Directory.Delete(package, recursive: true);
            Directory.CreateDirectory(target);
            zip.ExtractToDirectory(target);
            Console.WriteLine($"Installed {name} ({version})");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Yak: " + ex.Message);
            return 1;
        }
    }

    private static string? Field(string manifest, string key)
    {
        var match = Regex.Match(manifest, $@"^{key}:\s*['""]?(?<v>[^'""\r\n]+?)['""]?\s*$", RegexOptions.Multiline);
        return match.Success ? match.Groups["v"].Value : null;
    }
}
