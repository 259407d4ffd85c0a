/*
 * Checks DeviceCapabilityRules.DefaultFor per device kind: the Android agent has a screen, the
 * Windows agent gets FullAndroid, Samsung Tizen gets TvRemote, LG webOS has no screen and a
 * computer gets None.
 */
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Tests.Contracts;

public class DeviceCapabilityRulesTests
{
    [Fact]
    public void AgentsShareTheirScreenAndTvsAndOthersDoNot()
    {
        Assert.True(DeviceCapabilityRules.HasScreen(DeviceCapabilityRules.DefaultFor(DeviceKind.AndroidAgent)));
        Assert.Equal(DeviceCapabilities.FullAndroid, DeviceCapabilityRules.DefaultFor(DeviceKind.WindowsAgent));
        Assert.Equal(DeviceCapabilities.TvRemote, DeviceCapabilityRules.DefaultFor(DeviceKind.SamsungTizen));
        Assert.False(DeviceCapabilityRules.HasScreen(DeviceCapabilityRules.DefaultFor(DeviceKind.LgWebOs)));
        Assert.Equal(DeviceCapabilities.None, DeviceCapabilityRules.DefaultFor(DeviceKind.Computer));
    }
}
