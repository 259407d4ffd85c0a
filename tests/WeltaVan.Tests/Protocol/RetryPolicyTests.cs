/*
 * Checks the reconnect backoff schedule, the retry limit and the protocol version compatibility
 * check.
 */
using WeltaVan.Shared.Protocol;

namespace WeltaVan.Tests.Protocol;

public class RetryPolicyTests
{
    [Fact]
    public void DelayGrowsThenCapsAndRetriesStopAtMaxAttempts()
    {
        var policy = new RetryPolicy();
        // Attempt 0 has no delay, then 500 ms doubling per attempt; by attempt 10 the doubled
        // value far exceeds 15000, which is the cap.
        Assert.Equal(new[] { 0, 500, 1000, 2000, 15000 }, new[] { 0, 1, 2, 3, 10 }.Select(policy.DelayForAttempt));
        // Attempt 5 may still retry and attempt 6 may not, so at most five retries happen.
        Assert.True(policy.ShouldRetry(5));
        Assert.False(policy.ShouldRetry(6));
    }

    [Fact]
    public void OnlyVersionsInTheSupportedRangeAreCompatible()
    {
        Assert.True(ProtocolConstants.IsVersionCompatible(ProtocolConstants.CurrentVersion));
        Assert.False(ProtocolConstants.IsVersionCompatible(0));
        Assert.False(ProtocolConstants.IsVersionCompatible(ProtocolConstants.CurrentVersion + 1));
    }
}
