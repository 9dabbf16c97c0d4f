/*
 * Downloads a .yak package over HTTP into a temp folder while reporting progress, then runs
 * "yak.exe install" on the saved file. Other entry points install a file already on disk or run
 * "yak.exe uninstall" by package id; both share the same process-launch and logging pattern. Every
 * path reports failure as false rather than throwing. A separate helper lists installed package
 * ids that match fixed name patterns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using GarveVan.Logging;

namespace GarveVan.Updates;

/// <summary>
/// Scarica e installa un pacchetto YAK tramite yak.exe (official path).
/// </summary>
internal static class YakInstaller
{
    /// <summary>
    /// One HttpClient is shared by all downloads, with a 120 s timeout per request.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    // Download del .yak e installazione silenziosa via yak.exe.
    internal static async Task<bool> DownloadAndInstallAsync(
        UpdateInfo update,
        string tempFolder,
        RhinoDoc? doc,
        IProgress<int>? progress = null,
        IProgress<string>? detailProgress = null,
        CancellationToken ct = default)
    {
        // For example, id "pkg" and version "1.2.0" give "pkg-1.2.0.yak". FileMode.Create
        // overwrites an earlier copy with the same name.
        var filename = $"{update.PackageId}-{update.AvailableVersion}.yak";
        var tempPath = Path.Combine(tempFolder, filename);

        // Cancellation and every other exception are caught below; both log, delete the temp file
        // and return false. The file is not deleted when the download succeeds, even if yak.exe
        // then fails.
        try
        {
            Logger.Info($"YakInstaller: download {update.PackageId} {update.AvailableVersion}");
            // The progress scale is 5 at start, 5 to 95 during the download, 95 before install and
            // 100 after it.
            progress?.Report(5);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks instead of being buffered in memory. YakUrl is assumed non-null here.
            using var response = await _http
                .GetAsync(update.YakUrl!, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // A non-success status throws here and ends in the general catch below.
            response.EnsureSuccessStatusCode();

            // The value is -1 when the server sends no Content-Length. Per-chunk progress is then
            // skipped, and the bar jumps from 5 straight to 95.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;

            // The inner block closes the file before yak.exe is asked to read it.
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
            detailProgress?.Report($"Downloading {filename}...");
            var buffer = new byte[81920];
            long downloaded = 0L;
            int read;
            while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                downloaded += read;
                if (totalBytes > 0)
                {
                    // The multiplication is done in long before dividing so the result does not
                    // truncate to 0. For example, 500,000 of 1,000,000 bytes gives 90 × 500000 /
                    // 1000000 = 45, which is reported as 50.
                    var pct = (int)(90L * downloaded / totalBytes);
                    progress?.Report(5 + pct);
                    // Sizes are shown in whole kilobytes because of integer division.
                    detailProgress?.Report($"{filename}: {downloaded / 1024} KB / {totalBytes / 1024} KB");
                }
            }

            Logger.Info($"YakInstaller: download completato ({downloaded} bytes).");
            detailProgress?.Report($"Download complete — {downloaded / 1024} KB saved.");
            }

            progress?.Report(95);
            Logger.Info($"YakInstaller: installazione {filename} via yak.exe.");
            detailProgress?.Report($"Installing {filename}...");
            // Only the major version is passed, and InstallViaYakExe uses it just in its log
            // message.
            var rhinoVersion = RhinoApp.Version.Major;

            // This call is synchronous: it blocks the current thread until yak.exe exits and does
            // not observe ct.
            var ok = InstallViaYakExe(tempPath, rhinoVersion);
            // 100 is reported whether the install succeeded or failed.
            progress?.Report(100);
            if (ok)
            {
                detailProgress?.Report($"{filename} installed successfully.");
                Logger.Info($"YakInstaller: {update.PackageId} {update.AvailableVersion} — installato.");
            }
            else
            {
                detailProgress?.Report($"{filename} install failed (see log).");
                Logger.Warning($"YakInstaller: {update.PackageId} {update.AvailableVersion} — yak.exe ha restituito un errore.");
            }
            return ok;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"YakInstaller: installazione {update.PackageId} annullata.");
            // Removes the partial download so a later attempt starts clean.
            TryDeleteFile(tempPath);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error($"YakInstaller: errore installazione {update.PackageId}.", ex);
            TryDeleteFile(tempPath);
            return false;
        }
    }

    // Installa pacchetto YAK tramite yak.exe (official path).
    private static bool InstallViaYakExe(string yakFilePath, int rhinoVersion)
    {
        // A null path and a path that does not exist both end with a warning and false.
        var yakExe = RhinoYak.GetYakExePath();
        if (yakExe == null || !File.Exists(yakExe))
        {
            Logger.Warning($"YakInstaller: yak.exe non trovato per Rhino {rhinoVersion}.");
            return false;
        }

        // Output is redirected with no shell and no window, so yak.exe runs hidden and everything
        // it prints can be logged.
        var psi = new ProcessStartInfo(yakExe)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each entry as a single argument, so a path containing spaces stays
        // intact.
        psi.ArgumentList.Add("install");
        psi.ArgumentList.Add(yakFilePath);

        try
        {
            using var proc = Process.Start(psi);
            // Process.Start can return null, and that case is treated as failure.
            if (proc == null)
            {
                Logger.Warning("YakInstaller: impossibile avviare yak.exe.");
                return false;
            }
            // The error stream is read alongside, so yak cannot block on a full pipe.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = stderrTask.Result;
            // Waits for full exit after both streams have ended, so ExitCode can be read.
            proc.WaitForExit();

            if (!string.IsNullOrWhiteSpace(stdout))
                Logger.Info($"YakInstaller [yak stdout]: {stdout.Trim()}");
            if (!string.IsNullOrWhiteSpace(stderr))
                Logger.Warning($"YakInstaller [yak stderr]: {stderr.Trim()}");

            Logger.Info($"YakInstaller: yak.exe exit code {proc.ExitCode} per {Path.GetFileName(yakFilePath)}");
            // Only exit code 0 counts as success.
            return proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Error("YakInstaller: errore esecuzione yak.exe.", ex);
            return false;
        }
    }

    /// <summary>Installa un .yak già su disco (test manuale dal menu).</summary>
    internal static bool InstallLocalYak(string yakFilePath) =>
        InstallViaYakExe(yakFilePath, RhinoApp.Version.Major);

    /// <summary>Rimuove pacchetto via <c>yak.exe uninstall</c> (official path).</summary>
    internal static bool UninstallViaYakExe(string packageId)
    {
        // Uninstall follows the same launch, read and exit-code steps as install, keyed by package
        // id instead of a file path.
        var yakExe = RhinoYak.GetYakExePath();
        if (yakExe == null || !File.Exists(yakExe))
        {
            Logger.Warning("YakInstaller: yak.exe non trovato per uninstall.");
            return false;
        }

        var psi = new ProcessStartInfo(yakExe)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add("uninstall");
        psi.ArgumentList.Add(packageId);

        try
        {
            using var proc = Process.Start(psi);
            if (proc == null) { Logger.Warning("YakInstaller: impossibile avviare yak.exe (uninstall)."); return false; }
            // The error stream is read alongside, so yak cannot block on a full pipe.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = stderrTask.Result;
            proc.WaitForExit();

            if (!string.IsNullOrWhiteSpace(stdout))
                Logger.Info($"YakInstaller [yak uninstall stdout]: {stdout.Trim()}");
            if (!string.IsNullOrWhiteSpace(stderr))
                Logger.Warning($"YakInstaller [yak uninstall stderr]: {stderr.Trim()}");

            Logger.Info($"YakInstaller: yak.exe uninstall exit code {proc.ExitCode} per {packageId}");
            // Only exit code 0 counts as success.
            return proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Error("YakInstaller: errore uninstall yak.exe.", ex);
            return false;
        }
    }


    /// <summary>
    /// Errors are swallowed because a temp file left on disk does not change the result.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* non critico */ }
    }

    // Ritorna gli id dei pacchetti YAK Norviren installati su questa macchina.
    internal static List<string> GetSmartPackageIds()
    {
        // Returns an empty list when nothing matches.
        var result = new List<string>();
        var installed = InstalledPackageReader.GetInstalledPackages();
        foreach (var kvp in installed)
        {
            // Un pacchetto è "Norviren" se l'id contiene "norviren" o parte con "MIBERIO_".
            var id = kvp.Key.ToLowerInvariant();
            // The check runs on a lowercased copy, so "Miberio_Tools" matches too. The
            // original-case key is what gets added.
            if (id.StartsWith("miberio_") || id.Contains("norviren"))
                result.Add(kvp.Key);
        }
        return result;
    }
}
