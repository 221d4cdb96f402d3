/*
 * Unit tests for FLRHelp's static helpers that need no detector. They check that a packet's
 * checksum holds for both its string form and its ASCII bytes, that six-digit hex values are read
 * as signed and scaled, and that a zero wavelength is skipped.
 */
using System.Text;
using Xunit;

namespace PelteTor.Modules.Tests
{
    public class FLRHelpTests
    {
        [Fact]
        public void CreatedPacketsPassTheChecksumUntilAByteChanges()
        {
            string packet = FLRHelp.Create(1, 0, 5, "350");
            Assert.True(FLRHelp.VerifyCheck(packet));
            Assert.True(FLRHelp.VerifyChecksum(Encoding.ASCII.GetBytes(packet)));

            // Changing one digit of the payload must make both checks fail, so the checksum covers
            // the data as well as the framing.
            string changed = packet.Replace("350", "351");
            Assert.False(FLRHelp.VerifyCheck(changed));
            Assert.False(FLRHelp.VerifyChecksum(Encoding.ASCII.GetBytes(changed)));
        }

        [Fact]
        public void ComplementValuesAreSigned()
        {
            // FFFFFF is read as two's complement, so it is -1, and 000001 is +1; each is scaled by
            // 0.001.
            Assert.Equal(-0.001, FLRHelp.ConvertComplementToMicroAU("FFFFFF"), 9);
            Assert.Equal(0.001, FLRHelp.ConvertComplementToMicroAU("000001"), 9);
        }

        [Fact]
        public void ZeroWavelengthsAreSkipped()
        {
            var state = new Dictionary<string, double>();
            // Only the non-zero value is stored, as 254 under the first key. The second key is
            // never added, and the call still returns true.
            Assert.True(FLRHelp.ConvertToWaveLength(state, "0", "000254", out var arr));
            Assert.Equal(new[] { "UV波长1" }, arr);
            Assert.Equal(254, state["UV波长1"]);
            Assert.False(state.ContainsKey("UV波长2"));
        }
    }
}
