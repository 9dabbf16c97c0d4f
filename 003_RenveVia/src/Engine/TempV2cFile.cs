using RenveVia.Logging;

namespace RenveVia.Engine;

/// <summary>
/// File temporaneo sotto %TEMP%\RenveVia, da passare ai percorsi che vogliono un path su
/// disco (upload HTTP). Eliminato all'Dispose, best effort.
/// </summary>
internal sealed class TempV2cFile : IDisposable
{
    private readonly string _dir;

    public string Path { get; }

    private TempV2cFile(string dir, string path)
    {
        _dir = dir;
        Path = path;
    }

    /// <summary>Crea una directory temporanea unica e vi scrive <paramref name="filename"/> con il contenuto dato.</summary>
    public static async Task<TempV2cFile> CreateAsync(string filename, byte[] bytes)
    {
        // GetFileName strips any directory part, so the file always lands inside the new
        // directory. "." and ".." are rejected because they would name a directory.
        string name = System.IO.Path.GetFileName(filename);
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
            throw new ArgumentException($"Nome file non valido: '{filename}'.", nameof(filename));

        // A fresh GUID directory per instance keeps files with the same name apart. Dispose
        // removes the whole directory, not just the file.
        string dir = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "RenveVia", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = System.IO.Path.Combine(dir, name);

        try
        {
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        }
        catch
        {
            // The directory is removed before rethrowing, so a failed write leaves nothing behind.
            TryDeleteDir(dir);
            throw;
        }

        return new TempV2cFile(dir, path);
    }

    public void Dispose() => TryDeleteDir(_dir);

    private static void TryDeleteDir(string dir)
    {
        // A second Dispose finds no directory and does nothing. Deletion errors are logged and
        // never thrown.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception e) { Logger.Warning($"Impossibile eliminare il file temporaneo {dir}: {e.Message}"); }
    }
}
