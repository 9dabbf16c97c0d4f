/*
 * Checks how the HASP key and feature readers parse License Manager pages. Key pages go straight
 * to SentinelHelper.ParseKeys. Feature pages go through a non-public HaspFeatureReader method,
 * reached by reflection with TestSupport.Call. The last test checks what the diagnostics and
 * readers give when no License Manager answers.
 */
using GarveVan.Hasp;
using GarveVan.V2C;
using static GarveVan.Tests.TestSupport;

namespace GarveVan.Tests;

public class HaspTests
{
    [Fact]
    public void SentinelKeys_OnlyThisVendorsReadKeys()
    {
        const string page = "/*JSON:devices*/ {\"ven\":\"89975\",\"typ\":\"HASP HL\",\"haspid\":123,\"ip\":\"Local\",\"fw\":\"7.1\"},"
                          + "{\"ven\":\"89975\",\"typ\":\"placeholder\",\"haspid\":\"9\"},"
                          + "{\"ven\":\"11111\",\"typ\":\"HASP HL\",\"haspid\":\"8\"},"
                          + "{\"ven\":\"89975\",\"typ\":\"HASP HL Net\",\"haspid\":\"456\",\"ip\":\"192.0.2.10\",\"host\":\"lm-host\",\"locked\":\"1\"}, /* end */";

        var keys = SentinelHelper.ParseKeys(page);

        // The first key counts as local because its ip is "Local", and its host is empty. The
        // second is a network key because its ip is an address, "1" maps to Locked, and its
        // missing fw becomes "".
        Assert.Equal(new[]
        {
            new HaspKey("123", "HASP HL", true, "", "89975", "7.1", "Local", false),
            new HaspKey("456", "HASP HL Net", false, "lm-host", "89975", "", "192.0.2.10", true),
        }, keys);
        Assert.Empty(SentinelHelper.ParseKeys("<html>no devices</html>"));
        Assert.Empty(SentinelHelper.ParseKeys("{broken"));
    }

    [Fact]
    public void FeatureRecords_VendorFilterFlagsAndExpiry()
    {
        const string page = "/*JSON:features*/ {\"fhaspid\":\"123\"},"
                          + "{\"ven\":\"11111\",\"fid\":\"5\"},"
                          + "{\"ven\":\"89975\",\"fid\":\"1\",\"lic\":\"Perpetual\"},"
                          + "{\"ven\":\"89975\",\"fid\":\"3\",\"ex\":\"1\",\"lic\":\"Expiration Date<br>Mon Jan  5, 2026 10:00\"},"
                          + "{\"ven\":\"89975\",\"fid\":\"4\",\"unusable\":\"2\",\"lic\":\"Time Period<br>Start: x<br>End: Tue Feb 10, 2026 09:30\"},"
                          + "{\"ven\":\"89975\",\"fid\":\"x\"}, /* end */";
        var features = new List<HaspLicensedFeature>();

        // The target is null because the method is static. Its results are added to the features
        // list passed in.
        Call(typeof(HaspFeatureReader), "ParseFeatures", null, page, features);

        // Only the records of this vendor with a numeric fid are kept. Records flagged "ex" or
        // "unusable" come back as expired, with a short date taken from the end of their lic text.
        Assert.Equal(new[]
        {
            new HaspLicensedFeature(1, false, "—"),
            new HaspLicensedFeature(3, true, "Scaduta 5 jan 2026"),
            new HaspLicensedFeature(4, true, "Scaduta 10 feb 2026"),
        }, features);
        // When the feature's text is "—", ExpiryText returns the fallback it is given; otherwise
        // it returns the feature's own text.
        Assert.Equal("Perpetual", FeatureView.ExpiryText(features[0], "Perpetual"));
        Assert.Equal("Scaduta 5 jan 2026", FeatureView.ExpiryText(features[1], "Perpetual"));
    }

    [Fact]
    public async Task Diagnostics_WithoutLicenseManager_WarnAndReadNothing()
    {
        // Console output is captured so the lines RunAllTests prints can be checked; the finally
        // block restores it even if the run throws.
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try { await new HaspFeatureReaderTests().RunAllTests(); }
        finally { Console.SetOut(previous); }

        var text = output.ToString();
        Assert.Contains("No active features detected", text);
        Assert.Contains("Could not retrieve Key ID", text);
        Assert.Contains("All tests completed", text);
        // With no License Manager, both readers return empty results instead of throwing.
        Assert.Empty(HaspReader.GetActiveFeatures());
        Assert.Empty(await HaspFeatureReader.GetFeaturesAsync("123"));
    }
}
