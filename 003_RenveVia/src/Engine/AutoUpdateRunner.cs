/*
 * Runs the license auto-update for a list of HASP keys and returns one result per key it
 * processed. For each key it keeps asking LicenseServerClient for a pending license, writes the
 * bytes to a TempV2cFile, applies it through V2CApplyOrchestrator, confirms the outcome to the
 * server and counts it. A key's loop ends when no license is pending, when a filename comes back a
 * second time, or on the first failure, which is reported back through TryReportError. An
 * unreachable HASP LM ends the whole run early, so keys after that one get no entry.
 */
namespace RenveVia.Engine;

using RenveVia.Logging;

/// <summary>
/// AppliedCount counts newly applied licenses and AlreadyCount those the orchestrator found already
/// present; HasSucceeded looks only at AppliedCount, so a key whose licenses were all already
/// present reports false.
/// </summary>
internal record KeyUpdateResult(
    string HaspId,
    int AppliedCount,
    List<string> Errors,
    int AlreadyCount = 0)
{
    public bool HasErrors  => Errors.Count > 0;
    public bool HasSucceeded => AppliedCount > 0;
}

/// <summary>
/// HaspLmUnreachable and UnreachableMessage are set only by the early return in RunAsync; a normal
/// run leaves them at their defaults.
/// </summary>
internal record AutoUpdateSummary(
    List<KeyUpdateResult> Results,
    bool HaspLmUnreachable = false,
    string? UnreachableMessage = null)
{
    /// <summary>
    /// Licenses that were already present are not counted here, because AlreadyCount is left out of
    /// the sum.
    /// </summary>
    public int TotalApplied => Results.Sum(r => r.AppliedCount);
}

internal static class AutoUpdateRunner
{
    /// <summary>
    /// These texts are sent to the server as the confirmation note, and NOTE_APPLIED is used only
    /// when the apply result has no SuccessMessage of its own.
    /// </summary>
    internal const string NOTE_ALREADY_APPLIED = "Licenza già applicata alla chiave.";
    internal const string NOTE_APPLIED = "Licenza applicata con successo.";

    public static async Task<AutoUpdateSummary> RunAsync(List<HaspKey> keys)
    {
        var results = new List<KeyUpdateResult>();

        foreach (var key in keys)
        {
            var haspId       = key.HaspId;
            int appliedCount = 0;
            int alreadyCount = 0;
            var errors       = new List<string>();
            // A failed confirmation is only logged, so the server may offer the same file again;
            // this set ends the loop on the second appearance of a filename, comparing names
            // case-insensitively.
            var triedFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (true)
            {
                PendingLicense? pending = null;
                try
                {
                    pending = await LicenseServerClient.GetPendingLicenseAsync(haspId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"AutoUpdate: errore server per {haspId}: {ex.Message}");
                    errors.Add(ex.Message);
                    // A failure to fetch ends this key's loop only; the foreach goes on to the
                    // next key.
                    await TryReportError(haspId, ex.Message, null).ConfigureAwait(false);
                    break;
                }

                if (pending is null)
                {
                    Logger.Info($"AutoUpdate: nessun aggiornamento pendente per {haspId}.");
                    break;
                }

                // HashSet.Add returns false when the name is already present, which is how a
                // repeat is detected.
                if (!triedFilenames.Add(pending.Filename))
                {
                    Logger.Warning($"AutoUpdate: file {pending.Filename} già tentato per {haspId}, interruzione loop.");
                    break;
                }

                TempV2cFile temp;
                try
                {
                    temp = await TempV2cFile.CreateAsync(pending.Filename, pending.FileBytes).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Error($"AutoUpdate: impossibile scrivere file temporaneo per {haspId}.", ex);
                    var msg = "Errore scrittura file temporaneo: " + ex.Message;
                    errors.Add(msg);
                    await TryReportError(haspId, msg, pending.Filename).ConfigureAwait(false);
                    break;
                }

                V2CApplyResult result;
                // The using block disposes the temporary file right after the apply call,
                // including when the catch breaks out of the loop. Because that catch always
                // breaks, result is assigned whenever control reaches the checks below.
                using (temp)
                {
                    try
                    {
                        result = await V2CApplyOrchestrator.ApplyAsync(temp.Path).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"AutoUpdate: errore inatteso durante ApplyAsync per {haspId}.", ex);
                        var msg = "Errore inatteso: " + ex.Message;
                        errors.Add(msg);
                        await TryReportError(haspId, msg, pending.Filename).ConfigureAwait(false);
                        break;
                    }
                }

                // Unlike the other failures, this is not reported to the server. The current key's
                // partial counts are saved and the method returns at once.
                if (result.IsUnreachable)
                {
                    Logger.Warning("AutoUpdate: HASP LM non raggiungibile. Interruzione di tutti i processing.");
                    errors.Add(result.ErrorMessage);
                    results.Add(new KeyUpdateResult(haspId, appliedCount, errors, alreadyCount));
                    return new AutoUpdateSummary(results, HaspLmUnreachable: true, UnreachableMessage: result.ErrorMessage);
                }

                if (!result.Success)
                {
                    Logger.Warning($"AutoUpdate: applicazione fallita per {haspId} ({pending.Filename}): {result.ErrorMessage}");
                    errors.Add(result.ErrorMessage);
                    await TryReportError(haspId, result.ErrorMessage, pending.Filename).ConfigureAwait(false);
                    break;
                }

                var note = result.AlreadyApplied ? NOTE_ALREADY_APPLIED : (result.SuccessMessage ?? NOTE_APPLIED);

                try
                {
                    // A confirmation failure adds nothing to errors, and the license below is
                    // still counted as applied or already present.
                    await LicenseServerClient.ConfirmLicenseAsync(haspId, pending.Filename, note).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"AutoUpdate: impossibile confermare al server per {haspId}: {ex.Message}");
                }

                if (result.AlreadyApplied) alreadyCount++;
                else appliedCount++;
                Logger.Info($"AutoUpdate: aggiornamento {(result.AlreadyApplied ? "già presente" : "applicato")} per {haspId} ({pending.Filename}). Applicati: {appliedCount}, già presenti: {alreadyCount}");
            }

            results.Add(new KeyUpdateResult(haspId, appliedCount, errors, alreadyCount));
        }

        return new AutoUpdateSummary(results);
    }

    /// <summary>
    /// Catches and logs any failure of the report itself, so an error report can never throw out of
    /// RunAsync.
    /// </summary>
    private static async Task TryReportError(string haspId, string message, string? filename)
    {
        try
        {
            await LicenseServerClient.ReportErrorAsync(haspId, message, filename).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning($"AutoUpdate: impossibile segnalare errore al server per {haspId}: {ex.Message}");
        }
    }
}
