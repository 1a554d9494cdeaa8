/*
 * Checks the text form of deviceSettingsStr with no device: a full struct must survive
 * GetAllSettingsAsString and String2DevSettings unchanged, false flags must drop string and fs
 * commands, and parsing must apply its defaults and limits.
 */
using PriroVan;
using Xunit;

namespace BrateTor.Tests
{
    public class SettingsTextTests
    {
        private readonly ClassDeviceAccess device = new ClassDeviceAccess();

        /// <summary>
        /// Every field gets a distinct nonzero value, so a lost or swapped field changes the text.
        /// </summary>
        private static deviceSettingsStr FullSettings()
        {
            deviceSettingsStr s = new deviceSettingsStr
            {
                version = "v2.1 beta", features = "F1", pairingCode = 1234, noOfCPPMChannels = 8, powerSelChannel = 9,
                serModeChnl = 10, rssiChannel = 11, txMinPower = 1, txMidPower = 2, txMaxPower = 3,
                serialPortSpeed = 115200, serialMode = 4, timeToFS = 5, protocol = 6, rssiType = 7, lbeep = 12,
                racemChnl = 13, wdTime = 14, fsDontT = 15, m0PWMChn = 16, m1PWMChn = 17, silentMode = 18,
                beaFreq = 433500, hiStreamChnl = 19, freq = new uint[8], fs = new uint[16]
            };
            for (uint i = 0; i < 8; i++) s.freq[i] = 433000 + i;
            // fs gets 900 to 915, all at least 800, so parsing keeps them as set.
            for (uint i = 0; i < 16; i++) s.fs[i] = 900 + i;
            return s;
        }

        [Fact]
        public void SettingsGoToTextAndBackWhole()
        {
            deviceSettingsStr s = FullSettings();
            string text = device.GetAllSettingsAsString(s, true, true);
            deviceSettingsStr back = device.String2DevSettings(text);
            // Struct equality would compare the arrays by reference, so the round trip is checked
            // through the text.
            Assert.Equal(text, device.GetAllSettingsAsString(back, true, true));
            Assert.Equal("v2.1 beta", back.version);
            Assert.Equal(s.fs, back.fs);

            string bare = device.GetAllSettingsAsString(s, false, false);
            Assert.DoesNotContain("{ParSetStr", bare);
            Assert.DoesNotContain("fs0", bare);
            // pairingCode is written under the name pCode, and each command ends in CR LF.
            Assert.Contains("{ParSetInt pCode 1234}\r\n", bare);
            Assert.Contains("{ParSetInt hiStreamChnl 19}\r\n", bare);
        }

        [Fact]
        public void String2DevSettingsAppliesItsRules()
        {
            deviceSettingsStr s = device.String2DevSettings(
                "{ParSetInt timeToFS 0}\r\n{ParSetInt wdTime 0}\r\n{ParSetInt fs00 799}\r\n{ParSetInt fs01 800}\r\n");
            Assert.Equal(1u, s.timeToFS);
            Assert.Equal(1u, s.wdTime);
            Assert.Equal(1000u, s.fs[0]);
            Assert.Equal(800u, s.fs[1]);
            // fs[2] was never sent yet reads 1000, while unsent integers such as pairingCode stay
            // 0.
            Assert.Equal(1000u, s.fs[2]);
            Assert.Equal(0u, s.pairingCode);
            Assert.Equal(0u, s.freq[7]);
            Assert.Equal("", s.version);
        }
    }
}
