using PasID;
using Xunit;

// PasID's stored settings: the proxy they give.
public class SettingsTests
{
    [Fact]
    public void DefaultsGiveNoProxy()
    {
        var s = new Settings();
        s.SetDefaults();
        Assert.Null(s.GetSettingProxy());
    }
}
