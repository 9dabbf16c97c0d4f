/*
 * Reads the attached HASP keys, runs the automatic license update for them, then tells the user
 * the outcome. Both the key read and the update run on the thread pool while the STA main thread
 * blocks and waits, so the UI code stays synchronous. A failed key read, or a License Manager that
 * becomes unreachable during the update, ends the program with a message box. If any key still has
 * errors, the results are handed to frmLicense for manual handling. Otherwise a summary message
 * box closes the run.
 */
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenveVia.Engine;
using RenveVia.Logging;

namespace RenveVia;

/// <summary>
/// Esegue i controlli HASP all'avvio di Norviren.
///
/// Flusso:
///   1. Legge le chiavi HASP.
///   2. Lancia il download/applicazione automatica in background.
///   3. Se tutte le chiavi vengono aggiornate senza errori: mostra un riepilogo.
///   4. Se almeno una chiave fallisce: mostra frmLicense con lo stato e l'eventuale
///      aggiornamento manuale.
/// </summary>
internal static class Program
{
    private const string CAPTION = "Licenza HASP";

    // ===========================
    // Main
    // ===========================
    [STAThread]
    private static void Main()
    {
        // These settings must be applied before any form or message box is created, including the
        // ones shown from Run.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            Run();
        }
        catch (Exception ex)
        {
            // Catches anything thrown by Run, including exceptions raised inside the background
            // tasks, which RunInBackground rethrows unwrapped.
            Logger.Error("Errore imprevisto.", ex);
            MessageBox.Show(
                "Errore imprevisto:\n" + ex.Message,
                CAPTION,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void Run()
    {
        // The read must end with status Ok before any update is attempted; every other status is
        // turned into a message by KeyReadMessage.
        KeyReadResult read = RunInBackground(SentinelKeyReader.GetKeysAsync);

        if (read.Status != KeyReadStatus.Ok)
        {
            (string msg, MessageBoxIcon icon) = KeyReadMessage(read);
            MessageBox.Show(msg, CAPTION, MessageBoxButtons.OK, icon);
            return;
        }

        List<HaspKey> keys = read.Keys;
        Logger.Info($"Avvio auto-update per {keys.Count} chiave/i HASP.");

        // The key list is captured by the lambda and processed on the thread pool; the result is
        // the summary for every key the runner reached.
        AutoUpdateSummary summary =
            RunInBackground(() => AutoUpdateRunner.RunAsync(keys));

        if (summary.HaspLmUnreachable)
        {
            // The counts show how far the run got before the interruption: an applied total of 0
            // adds no applied line.
            string interruptionDetails = summary.TotalApplied > 0
                ? $"Aggiornamenti già applicati prima dell'interruzione: {summary.TotalApplied}.\n"
                : string.Empty;
            // Results holds one entry per key that was processed, so the difference counts keys
            // never reached; for example 3 keys and 1 result give 2 unprocessed keys.
            int notChecked = keys.Count - summary.Results.Count;
            if (notChecked > 0)
                interruptionDetails += $"Chiavi non elaborate: {notChecked}.\n";

            MessageBox.Show(
                "Il servizio Sentinel License Manager non è raggiungibile su localhost:1947 " +
                "durante l'applicazione degli aggiornamenti.\n" +
                interruptionDetails +
                "Verificare che il servizio «Sentinel LDK License Manager» sia avviato e riprovare.",
                "HASP License Manager non disponibile",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        // Errors take priority over successes: one failing key opens the window even if others
        // were updated.
        bool hasErrors = summary.Results.Any(r => r.HasErrors);
        bool hasSucceeded = summary.Results.Any(r => r.HasSucceeded);

        // When an auto-update error remains, show the window
        // with the details and let the user apply the manual update.
        if (hasErrors)
        {
            int errorCount = summary.Results.Count(r => r.HasErrors);
            Logger.Warning(
                $"Auto-update: {errorCount} chiave/i con errori. Avvio interfaccia.");
            // This is the only path that starts a message loop; the form receives the same result
            // list and shows every key, not only the failing ones.
            Application.Run(new frmLicense(summary.Results));
            return;
        }

        // Tutto aggiornato senza errori.
        if (!hasSucceeded)
        {
            // Nessun aggiornamento necessario
            MessageBox.Show(
                "Nessun aggiornamento disponibile.",
                CAPTION,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Reaching this point means no key has errors and at least one succeeded; for example two
        // keys with 1 and 3 applied updates report 4.
        int totalApplied = summary.Results.Sum(r => r.AppliedCount);
        Logger.Info($"Auto-update completato senza errori. {totalApplied} aggiornamento/i applicato/i.");

        MessageBox.Show(
            $"Aggiornamento completato: {totalApplied} licenza/e aggiornata/e.",
            CAPTION,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs an async operation on the thread pool and blocks until it completes,
    /// keeping Main() non-async so STAThread remains honored.
    /// </summary>
    private static T RunInBackground<T>(Func<Task<T>> work)
    {
        // Task.Run moves the work off the STA thread, and GetAwaiter().GetResult() blocks until it
        // finishes, rethrowing the original exception rather than an AggregateException.
        return Task.Run(work).GetAwaiter().GetResult();
    }

    internal static (string Message, MessageBoxIcon Icon) KeyReadMessage(KeyReadResult read)
    {
        // Maps each failure status to a message and icon; the optional Detail text is appended
        // only for the License Manager cases and only when it is not blank.
        switch (read.Status)
        {
            case KeyReadStatus.DriverNotInstalled:
                return ("Il driver Sentinel LDK non è installato.\n" +
                        "Installare il runtime Sentinel LDK e riprovare.",
                        MessageBoxIcon.Error);

            case KeyReadStatus.LmUnreachable:
                return ("Il servizio Sentinel License Manager non è raggiungibile su localhost:1947.\n" +
                        "Verificare che il servizio «Sentinel LDK License Manager» sia avviato e riprovare." +
                        (string.IsNullOrWhiteSpace(read.Detail) ? "" : "\n\nDettaglio: " + read.Detail),
                        MessageBoxIcon.Error);

            case KeyReadStatus.InvalidResponse:
                return ("Risposta non riconosciuta dal Sentinel License Manager.\n" +
                        "Aggiornare il runtime Sentinel LDK e riprovare." +
                        (string.IsNullOrWhiteSpace(read.Detail) ? "" : "\n\nDettaglio: " + read.Detail),
                        MessageBoxIcon.Error);

            case KeyReadStatus.NoKeys:
                return ("Nessuna chiave HASP Norviren rilevata.\n" +
                        "Collegare la chiave HASP e riprovare.",
                        MessageBoxIcon.Warning);

            // Ok and any status not listed above fall here; Run never reaches this case because it
            // returns early only on non-Ok statuses.
            default:
                return ("Chiavi HASP rilevate.", MessageBoxIcon.Information);
        }
    }
}
