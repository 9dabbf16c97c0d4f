/*
 * Checks how Sentinel keys are read: the live reader in an environment without the runtime, and
 * ParseKeys on fixed device-page text. ParseKeys must keep only vendor 89975 keys, drop
 * placeholders, turn a null type into HASP and accept numeric or string ids. It must also tell a
 * valid page with no keys (NoKeys) from text it cannot read (InvalidResponse).
 */
using RenveVia.Engine;

namespace RenveVia.Tests;

public class KeyReadTests
{
    [Fact]
    public async Task Start_WithoutSentinelRuntime_ReportsDriverNotInstalled()
    {
        // Port 1947 is closed here and Mono's registry has no hasplms service.
        KeyReadResult read = await SentinelKeyReader.GetKeysAsync();

        Assert.Equal(KeyReadStatus.DriverNotInstalled, read.Status);
        Assert.Empty(read.Keys);
        // KeyReadMessage turns the driver status into the driver-not-installed text with an error
        // icon.
        var (message, icon) = Program.KeyReadMessage(read);
        Assert.Contains("driver Sentinel LDK non è installato", message);
        Assert.Equal(MessageBoxIcon.Error, icon);
    }

    [Fact]
    public void ParseKeys_KeepsOnlyVendorKeysAndSkipsPlaceholders()
    {
        // Trace: 123 is kept although its id is a number, 9 is dropped for vendor 11111, 7 is
        // dropped as a placeholder, and 456 is kept with its null type becoming HASP. The comment
        // markers around the entries are tolerated.
        string page = "/*JSON:devices*/ {\"ven\":\"89975\",\"typ\":\"HASP HL\",\"haspid\":123}," +
                      "{\"ven\":\"11111\",\"typ\":\"HASP HL\",\"haspid\":\"9\"}," +
                      "{\"ven\":\"89975\",\"typ\":\"placeholder\",\"haspid\":\"7\"}," +
                      "{\"ven\":\"89975\",\"typ\":null,\"haspid\":\"456\"}, /* end */";

        KeyReadResult read = SentinelKeyReader.ParseKeys(page);

        Assert.Equal(KeyReadStatus.Ok, read.Status);
        Assert.Equal(new[] { new HaspKey("123", "HASP HL"), new HaspKey("456", "HASP") }, read.Keys);
    }

    /// <summary>
    /// The marker alone or only other vendors' keys give NoKeys; HTML, a non-string type such as 5,
    /// or broken JSON give InvalidResponse.
    /// </summary>
    [Theory]
    [InlineData("/*JSON:devices*/", "NoKeys")]
    [InlineData("{\"ven\":\"11111\",\"typ\":\"x\",\"haspid\":\"1\"}", "NoKeys")]
    [InlineData("<html>not the device page</html>", "InvalidResponse")]
    [InlineData("{\"ven\":\"89975\",\"typ\":5,\"haspid\":\"1\"}", "InvalidResponse")]
    [InlineData("{broken", "InvalidResponse")]
    public void ParseKeys_TellsEmptyListFromUnreadableAnswer(string page, string expected)
    {
        Assert.Equal(expected, SentinelKeyReader.ParseKeys(page).Status.ToString());
    }
}
