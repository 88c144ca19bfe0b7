using System;
using App;
using Xunit;

public class GammaTests
{
    [Fact]
    public void BuiltRampRisesInEveryChannelAndStaysWithinHalfRangeOfIdentity()
    {
        byte[] identity = new byte[256 * 3 * 2];
        for (int channel = 0; channel < 3; channel++)
            for (int level = 0; level < 256; level++)
                BitConverter.GetBytes((ushort)(level * 257)).CopyTo(identity, channel * 512 + level * 2);
        var settings = new AppSettings
        {
            GammaProfile = App.Text.StringTable.mt(), GammaIntensity = 100, GammaBrightness = 75, GammaContrast = 25,
            GammaGamma = 75, GammaTemperature = 75, GammaRed = 75, GammaGreen = 25, GammaBlue = 25
        };
        byte[] ramp = GammaController.BuildRamp(identity, settings);
        for (int channel = 0; channel < 3; channel++)
        {
            int previous = -1;
            for (int level = 0; level < 256; level++)
            {
                int offset = channel * 512 + level * 2, adjusted = BitConverter.ToUInt16(ramp, offset);
                Assert.True(adjusted >= previous);
                Assert.True(Math.Abs(adjusted - BitConverter.ToUInt16(identity, offset)) <= 32768);
                previous = adjusted;
            }
        }
        Assert.NotEqual(identity, ramp);
    }

    [Fact]
    public void BuiltInProfileLiftsMidtonesAlikeOnEveryChannelAndKeepsThemRising()
    {
        var profile = App2.CalibrationProfile.GetProfile(App.Text.StringTable.li());
        Assert.NotEqual(0.25, profile.ApplyTone(0.25, 0, 1));
        Assert.Equal(profile.ApplyTone(0.25, 0, 1), profile.ApplyTone(0.25, 2, 1));
        for (int level = 1; level < 256; level++)
            Assert.True(profile.ApplyTone(level / 255.0, 0, 1) >= profile.ApplyTone((level - 1) / 255.0, 0, 1));
    }
}
