/*
 * Carries the result of uploading a license to HASP LM. The constructor is private, so the four
 * factories fix the valid flag combinations: Ok succeeds with code 0, Already succeeds and sets
 * AlreadyApplied with the caller's code, Unreachable fails with IsUnreachable and code -1, and
 * LmError fails with the caller's code. Success and IsUnreachable are never both true.
 */
using Microsoft.Win32;

namespace RenveVia.Engine;

internal sealed class HaspLmUploadResult
{
    public bool   Success         { get; }
    public bool   AlreadyApplied  { get; }
    /// <summary>True when HASP LM process could not be reached (network/timeout). Stop-all condition.</summary>
    public bool   IsUnreachable   { get; }
    public int    ErrorCode       { get; }
    public string Message         { get; }

    private HaspLmUploadResult(bool success, bool alreadyApplied, bool isUnreachable, int errorCode, string message)
    {
        Success        = success;
        AlreadyApplied = alreadyApplied;
        IsUnreachable  = isUnreachable;
        ErrorCode      = errorCode;
        Message        = message;
    }

    public static HaspLmUploadResult Ok(string message)                      => new(true,  false, false, 0,  message);
    public static HaspLmUploadResult Already(int code, string message)       => new(true,  true,  false, code, message);
    public static HaspLmUploadResult Unreachable(string message)             => new(false, false, true,  -1,  message);
    public static HaspLmUploadResult LmError(int code, string message)       => new(false, false, false, code, message);
}
