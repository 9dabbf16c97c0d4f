/*
 * Restarts Rhino after an update. RestartRhino attaches a one-shot handler to RhinoApp.Closing and
 * then asks Rhino to exit. When Rhino closes, the handler writes a temporary batch script and runs
 * it hidden through cmd.exe. The script waits until the old process id is gone, starts the same
 * executable with the optional document, and then deletes itself.
 */
using Rhino;
using GarveVan.Logging;

namespace GarveVan.Updates;

/// <summary>
/// Riavvio automatico di Rhino dopo un aggiornamento.
///
/// Approccio processo-ponte: alla chiusura Rhino termina, un cmd.exe attende che
/// il PID esca e rilancia Rhino col documento indicato.
/// </summary>
internal static class RhinoRelauncher
{
    private static bool _armed = false;

    internal static void RestartRhino(string? reopenDocPath)
    {
        // Once armed, later calls do nothing, because the flag is never cleared.
        if (_armed) return;

        string? rhinoExe = GetRhinoExePath();
        if (rhinoExe is null)
        {
            Logger.Warning("RhinoRelauncher: Rhino.exe non individuato, riavvio annullato.");
            return;
        }

        int pid = Environment.ProcessId;

        void OnClosing(object? sender, EventArgs e)
        {
            Rhino.RhinoApp.Closing -= OnClosing;
            SpawnRelauncher(pid, rhinoExe, reopenDocPath);
        }

        // The handler must be attached before Exit so that the close Exit starts reaches it.
        Rhino.RhinoApp.Closing += OnClosing;

        _armed = true;
        Logger.Info("RhinoRelauncher: riavvio armato, chiusura Rhino in corso.");
        Rhino.RhinoApp.Exit();
    }

    private static string? GetRhinoExePath()
    {
        // Il modulo principale del processo Rhino è l'eseguibile nella cartella
        // dell'installazione: percorso facile da derivare senza API dedicate.
        try
        {
            string? p = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                return p;
        }
        catch (Exception ex)
        {
            Logger.Warning($"RhinoRelauncher: lettura path Rhino fallita: {ex.Message}");
        }

        return null;
    }

    private static void SpawnRelauncher(int pid, string rhinoExe, string? reopenDocPath)
    {
        try
        {
            // Doubling % stops cmd from expanding variables inside the paths. The document path is
            // quoted so spaces survive, and it is empty when no path is given.
            string? docFile = string.IsNullOrWhiteSpace(reopenDocPath)
                ? string.Empty
                : "\"" + reopenDocPath.Replace("%", "%%") + "\"";
            string exeArg = rhinoExe.Replace("%", "%%");

            // The pid and a GUID make the script name unique in the temp folder.
            string script = Path.Combine(Path.GetTempPath(), $"miberio_relaunch_{pid}_{Guid.NewGuid():N}.cmd");
            // find sets errorlevel 0 while tasklist still shows the pid, so the script sleeps a
            // second and checks again. The empty quoted title stops start from taking the
            // executable path as the window title, and %~f0 is the script's own full path.
            string content =
                "@echo off\r\n" +
                ":waitloop\r\n" +
                $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\r\n" +
                "if %errorlevel%==0 (\r\n" +
                "  timeout /t 1 /nobreak >nul\r\n" +
                "  goto waitloop\r\n" +
                ")\r\n" +
                $"start \"\" \"{exeArg}\" {docFile}\r\n" +
                // Autodistruzione difensiva
                "del \"%~f0\"\r\n";

            File.WriteAllText(script, content);

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{script}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            System.Diagnostics.Process.Start(psi);
            Logger.Info($"RhinoRelauncher: relauncher avviato (PID atteso {pid}).");
        }
        catch (Exception ex)
        {
            // Failures are logged rather than thrown, since this code runs inside the Closing
            // handler.
            Logger.Error("RhinoRelauncher: avvio relauncher fallito.", ex);
        }
    }
}
