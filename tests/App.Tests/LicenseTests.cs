using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Text;
using TweakGuard;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void KeyExchangeStopsBeforeTheServerAtTheHiddenRequestIdFormat()
    {
        using (var server = new RefusingLicenseServer())
        {
            // In this build the request id's Guid format is a hidden text, so Create stops at
            // Guid.ToString before it sends: no session, and the server is never reached.
            Assert.Throws<FormatException>(() => LicenseClient.Create("ABCD1234EFGH", server.Endpoint, "device"));
            Assert.Empty(server.Paths);
        }
    }

    [Fact]
    public void UnlockWindowRefusesAShortKeyByItsOwnCheck()
    {
        Assert.Equal(StringTable.GetKeyFormatError(), Submit("AB3"));
    }

    [Fact]
    public void UnlockWindowRefusesAWellFormedKeyWithoutTheEndpoint()
    {
        Assert.Equal("License server configuration is missing.", Submit("ABCD1234EFGH"));
    }

    [Fact]
    public void LeaseIsChargedTheRoundTripRoundedUp()
    {
        Assert.Equal(4879, LicenseClient.ReadRemainingMs(new Dictionary<string, object> { { "ms", 5000 } }, TimeSpan.FromTicks(1203000)));
    }

    [Theory]
    [InlineData(60001, 0L, "License response could not be verified.")]
    [InlineData("5000", 0L, "License response could not be verified.")]
    [InlineData(100, 1000000L, "The license is no longer valid.")]
    public void LeaseOverTheLimitMalformedOrUsedUpIsRefused(object ms, long roundTripTicks, string refusal)
    {
        var response = new Dictionary<string, object> { { "ms", ms } };
        Assert.Equal(refusal, Assert.Throws<ProtocolException>(() => LicenseClient.ReadRemainingMs(response, TimeSpan.FromTicks(roundTripTicks))).Message);
    }

    // Types the key into the unlock window and presses its button; returns the message it shows
    // once the check has ended. The window must not unlock.
    static string Submit(string key)
    {
        using (var form = new UnlockForm())
        {
            bool unlocked = false;
            form.Unlocked += delegate { unlocked = true; };
            form.Show();
            form.Controls.OfType<PasswordBox>().Single().Input.Text = key;
            ((Button)form.AcceptButton).PerformClick();
            Label message = form.Controls.OfType<Label>().Last();
            for (DateTime end = DateTime.Now.AddSeconds(20); message.Text == StringTable.GetValidatingText() && DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();
            Assert.False(unlocked);
            return message.Text;
        }
    }
}
