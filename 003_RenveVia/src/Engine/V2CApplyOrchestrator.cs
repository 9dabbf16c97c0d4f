using RenveVia.Logging;

namespace RenveVia.Engine;

/// <summary>
/// Applicazione di un aggiornamento V2C tramite il Sentinel LM (localhost:1947).
/// </summary>
internal static class V2CApplyOrchestrator
{
    /// <summary>Upload del .v2c nel Sentinel LM e mappatura dell'esito.</summary>
    public static async Task<V2CApplyResult> ApplyAsync(string v2cFilePath, CancellationToken ct = default)
    {
        var lmResult = await HaspLmUploader.UploadAsync(v2cFilePath, ct).ConfigureAwait(false);
        return FromUpload(lmResult);
    }

    /// <summary>Mappatura pura risultato del Sentinel LM -> risultato dell'app, testabile senza HTTP.</summary>
    internal static V2CApplyResult FromUpload(HaspLmUploadResult lmResult)
    {
        // Order matters: AlreadyApplied is checked before Success. Any failure not flagged as
        // unreachable becomes a plain Fail.
        if (lmResult.AlreadyApplied)
            return V2CApplyResult.AlreadyOk(lmResult.Message);
        if (lmResult.Success)
            return V2CApplyResult.Ok(lmResult.Message);
        if (lmResult.IsUnreachable)
            return V2CApplyResult.Unreachable(lmResult.Message);
        return V2CApplyResult.Fail(lmResult.Message);
    }
}

/// <summary>
/// Esito di una operazione di applicazione V2C.
/// </summary>
internal sealed class V2CApplyResult
{
    /// <summary>
    /// Instances come only from the factories below. Success and IsUnreachable are never both true.
    /// </summary>
    public bool Success { get; }
    public bool AlreadyApplied { get; }
    public bool IsUnreachable { get; }
    public string? SuccessMessage { get; }
    public string? ErrorMessage { get; }

    private V2CApplyResult(bool success, bool alreadyApplied, bool isUnreachable,
        string? successMessage, string? errorMessage)
    {
        Success = success;
        AlreadyApplied = alreadyApplied;
        IsUnreachable = isUnreachable;
        SuccessMessage = successMessage;
        ErrorMessage = errorMessage;
    }

    public static V2CApplyResult Ok(string? message = null)
        => new(true, false, false, message, null);

    /// <summary>
    /// Success is true here as well, so callers that test only Success treat an already applied
    /// update as success.
    /// </summary>
    public static V2CApplyResult AlreadyOk(string? message = null)
        => new(true, true, false, message, null);

    /// <summary>
    /// Failures carry their text in ErrorMessage and leave SuccessMessage null. Successes do the
    /// opposite.
    /// </summary>
    public static V2CApplyResult Fail(string errorMessage)
        => new(false, false, isUnreachable: false, null, errorMessage);

    public static V2CApplyResult Unreachable(string errorMessage)
        => new(false, false, isUnreachable: true, null, errorMessage);
}
