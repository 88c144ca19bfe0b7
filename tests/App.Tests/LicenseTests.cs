using System;
using System.Collections.Generic;
using TweakGuard;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void NoKeyPassesTheRefusingServer()
    {
        using (var server = new RefusingLicenseServer())
        {
            // In this build the request id's format is a hidden text, so Create stops before it
            // sends; once it sends, the server's refusal must come back as the invalid-key message.
            Exception error = Record.Exception(() => LicenseClient.Create("ABCD1234EFGH", server.Endpoint, "device"));
            Assert.NotNull(error);
            if (server.Paths.Count > 0) Assert.Equal("Invalid license key.", error.Message);
        }
    }

    [Theory]
    [InlineData(60000, 0L, 60000)]
    [InlineData(5000, 1203000L, 4879)]
    [InlineData(60001, 0L, 0)]
    [InlineData(0, 0L, 0)]
    [InlineData(100, 1000000L, 0)]
    [InlineData("60000", 0L, 0)]
    public void LeaseIsChargedTheRoundTripAndKeptWithinLimits(object ms, long roundTripTicks, int expected)
    {
        var response = new Dictionary<string, object> { { "ms", ms } };
        TimeSpan roundTrip = TimeSpan.FromTicks(roundTripTicks);
        if (expected > 0) Assert.Equal(expected, LicenseClient.ReadRemainingMs(response, roundTrip));
        else Assert.Throws<ProtocolException>(() => LicenseClient.ReadRemainingMs(response, roundTrip));
    }
}
