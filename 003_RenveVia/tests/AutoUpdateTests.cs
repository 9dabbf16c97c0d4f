/*
 * Pins down the automatic license update where the license server refuses connections and no
 * Sentinel License Manager answers. The runner must record one error per key and go on, and the
 * apply orchestrator must report the manager unreachable. The pure helpers get fixed inputs and
 * are checked case by case: response-to-result mapping, upload-to-apply mapping, the exception
 * test for connection failures and the filename check.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using RenveVia.Engine;

namespace RenveVia.Tests;

public class AutoUpdateTests
{
    [Fact]
    public async Task RunAsync_WhileServerRefuses_RecordsAnErrorPerKeyAndGoesOn()
    {
        // Two keys let the test see the run go on to the second key after the first fails, and
        // Results must keep this order.
        var keys = new List<HaspKey> { new("111", "HASP HL"), new("222", "HASP HL") };

        AutoUpdateSummary summary = await AutoUpdateRunner.RunAsync(keys);

        // A refusing license server must not be reported as the license manager being unreachable.
        Assert.False(summary.HaspLmUnreachable);
        Assert.Equal(new[] { "111", "222" }, summary.Results.Select(r => r.HaspId));
        // Assert.Single requires exactly one error per key, and that error must contain the
        // unreachable-server text.
        Assert.All(summary.Results, r => Assert.Contains("Server licenze non raggiungibile", Assert.Single(r.Errors)));
        Assert.Equal(0, summary.TotalApplied);
    }

    [Fact]
    public async Task ApplyAsync_WithLicenseManagerClosed_IsUnreachable()
    {
        // GetTempFileName creates the file on disk, so it is filled with a minimal v2c element for
        // ApplyAsync to read and is deleted in finally even when an assert fails.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "<v2c/>");
        try
        {
            V2CApplyResult result = await V2CApplyOrchestrator.ApplyAsync(path);
            Assert.True(result.IsUnreachable);
            Assert.False(result.Success);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Each row gives the HTTP status, the body, then the expected Success, AlreadyApplied and
    /// ErrorCode. The status may be an XML tag or use a colon, equals sign or space, in any case.
    /// Code 54 or 65 counts as already applied, 55 is a failure, a body with no status gives -2,
    /// and HTTP 500 gives code 500 even though the body says status 0.
    /// </summary>
    [Theory]
    [InlineData(200, "<status>0</status>", true, false, 0)]
    [InlineData(200, "status: 54", true, true, 54)]
    [InlineData(200, "Status=65", true, true, 65)]
    [InlineData(200, "status 55", false, false, 55)]
    [InlineData(200, "no code here", false, false, -2)]
    [InlineData(500, "status 0", false, false, 500)]
    public void FromResponse_MapsTheManagersAnswer(int http, string body, bool success, bool already, int code)
    {
        HaspLmUploadResult result = HaspLmUploader.FromResponse(http, body);
        // IsUnreachable is false in every row, because an answer that arrived is never an
        // unreachable manager.
        Assert.Equal((success, already, false, code),
            (result.Success, result.AlreadyApplied, result.IsUnreachable, result.ErrorCode));
    }

    [Fact]
    public void FromUpload_AlreadyBeforeSuccess_UnreachableBeforeFail()
    {
        // Already maps to AlreadyApplied and Unreachable to IsUnreachable; an LmError becomes a
        // plain failure whose message passes through unchanged.
        Assert.True(V2CApplyOrchestrator.FromUpload(HaspLmUploadResult.Already(54, "x")).AlreadyApplied);
        Assert.True(V2CApplyOrchestrator.FromUpload(HaspLmUploadResult.Unreachable("x")).IsUnreachable);
        var fail = V2CApplyOrchestrator.FromUpload(HaspLmUploadResult.LmError(55, "no"));
        Assert.Equal((false, false, "no"), (fail.Success, fail.IsUnreachable, fail.ErrorMessage));
    }

    [Fact]
    public void IsConnectionIssue_OnlyForFailuresOfTheConnection()
    {
        // A WebException wrapped in HttpRequestException counts as a connection failure, as do
        // TaskCanceledException (what HttpClient throws on timeout) and a bare SocketException. An
        // unrelated InvalidOperationException does not.
        Assert.True(HaspLmUploader.IsConnectionIssue(new HttpRequestException("x", new WebException("refused"))));
        Assert.True(HaspLmUploader.IsConnectionIssue(new TaskCanceledException()));
        Assert.True(HaspLmUploader.IsConnectionIssue(new SocketException()));
        Assert.False(HaspLmUploader.IsConnectionIssue(new InvalidOperationException("x")));
    }

    /// <summary>
    /// Quotes are stripped, a path keeps only its last segment with the extension's case unchanged,
    /// and a null name falls back to the HASP id plus .v2c.
    /// </summary>
    [Theory]
    [InlineData("\"upd.v2c\"", "upd.v2c")]
    [InlineData("../../x/upd.V2C", "upd.V2C")]
    [InlineData(null, "123.v2c")]
    public void CheckFilename_KeepsOnlyAV2cName(string? raw, string expected)
    {
        Assert.Equal(expected, LicenseServerClient.CheckFilename(raw, "123"));
    }

    [Theory]
    [InlineData("upd.exe")]
    [InlineData("..")]
    public void CheckFilename_RefusesOtherNames(string raw)
    {
        // A name with another extension, or a bare parent-folder reference, must throw rather than
        // be cleaned up.
        Assert.Throws<InvalidOperationException>(() => LicenseServerClient.CheckFilename(raw, "123"));
    }
}
