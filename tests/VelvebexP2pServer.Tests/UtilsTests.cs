/*
 * Checks the Utils helpers: SimGen against a known code, the round trip between MAC bytes and
 * twelve hex digits, and IsCorrectDevice matching a MAC to a device's PhysicalAddress.
 */
using System;
using Velvebex.P2pServer.Controllers;
using Velvebex.P2pServer.Models;
using Xunit;

namespace Velvebex.P2pServer.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void SimGenGivesTheProtocolsEightDigitCode()
        {
            // Worked out apart from the code, from the same formula wrapping at 2^32.
            Assert.Equal(80691769u, Utils.SimGen(1234u, 12345));
            // -1 and 0xFFFFFFFF share one 32-bit pattern, so SimGen must give the same code for
            // both.
            Assert.Equal(Utils.SimGen(1234u, 0xFFFFFFFFu), Utils.SimGen(1234u, -1));
        }

        [Fact]
        public void MacConvertsToTwelveHexDigitsAndBack()
        {
            // 0x0A and 0x00 check that each byte keeps its leading zero as two digits.
            var mac = new byte[] { 0x0A, 0x00, 0xFF, 0x10, 0x01, 0xB2 };
            Assert.Equal("0A00FF1001B2", Utils.ConvertToString(mac));
            Assert.Equal(mac, Utils.ConvertToByte("0A00FF1001B2"));
        }

        [Fact]
        public void IsCorrectDeviceComparesTheMacWithTheDevicesAddress()
        {
            var device = new Device { PhysicalAddress = "A1B2C30DE5F6" };
            Assert.True(Utils.IsCorrectDevice(Peer.Mac, device));
            // This differs only in the last byte, F7 against F6, so every byte must be compared.
            Assert.False(Utils.IsCorrectDevice(new byte[] { 0xA1, 0xB2, 0xC3, 0x0D, 0xE5, 0xF7 }, device));
        }
    }
}
