using Rhino;

namespace GarveVan.Updates;

/// <summary>
/// Localizzatore di Yak.exe: prima si prova la cartella dell'eseguibile del
/// processo Rhino, poi il percorso standard di installazione della versione
/// corrente, poi null.
/// </summary>
internal static class RhinoYak
{
    internal static string? GetYakExePath()
    {
        // Fonte primaria: la cartella del modulo principale del processo Rhino.
        try
        {
            // Reading MainModule can throw. In that case the Program Files path is tried instead.
            string? moduleFile = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(moduleFile))
            {
                string inSameDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(moduleFile)!, "Yak.exe");
                if (System.IO.File.Exists(inSameDir))
                    return inSameDir;
            }
        }
        catch
        {
            // Fallback silenzioso alla seconda fonte.
        }

        // Fallback: percorso standard di installazione di Rhino.
        string candidate = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            $"Rhino {RhinoApp.Version.Major}", "System", "Yak.exe");

        // For Rhino 8 the candidate is %ProgramFiles%\Rhino 8\System\Yak.exe. The method returns
        // null when neither location exists. The full path is returned because Mono, where Program
        // Files is empty and the candidate is relative, does not start a relative path.
        return System.IO.File.Exists(candidate) ? System.IO.Path.GetFullPath(candidate) : null;
    }
}
