/*
 * Holds the numeric constants of the P2P protocol and static helpers that share no state. SimGen
 * mixes a sequence value with a key into an eight-digit code. ConvertToString and ConvertToByte
 * map between six MAC bytes and twelve hex digits, and IsCorrectDevice uses ConvertToByte to match
 * received bytes against a stored Device's PhysicalAddress.
 */
using System;
using System.Net.Sockets;
using Velvebex.P2pServer.Models;

namespace Velvebex.P2pServer.Controllers
{
    public class Utils
    {
        #region Custom

        #region P2P
        internal const ushort P2pHead = 920;

        internal const ushort P2pCmdInit = 0x01;

        internal const ushort P2pCmdInitSave = 0x02;

        internal const ushort P2pCmdNotify = 0x03;

        internal const ushort P2pCmdConnectRequest = 0x04;

        internal const ushort P2pCmdConnect = 0x05;

        internal const ushort P2pCmdReceiveConnectRequest = 0x06;

        internal const ushort P2pCmdTransitConnectRequest = 0x07;

        internal const ushort P2pCmdExpire = 0x08;

        internal const ushort P2pCmdSyncDateTime = 0x09;

        /// <summary>
        /// Hexadecimal 0x10 is sixteen, so this code does not follow 0x09 in sequence.
        /// </summary>
        internal const ushort P2pCmdReg = 0x10;

        public const int P2pGuidLength = 16;

        public const int P2pServerDefaultPort = 5505;
        #endregion

        #region P2P Sim Code
        private const uint SIM_GENB_MAX_IN = 100000000;
        private const uint SIM_GENB_MIN_OUT = 10000000;

        /// <summary>
        /// P2P验证码生成器
        /// </summary>
        /// <param name="x">唯一序列</param>
        /// <returns></returns>
        public static uint SimGen(uint x, uint initKey)
        {
            // The key is XORed in first, then the result is split into its low 16 bits a and high
            // 16 bits b; the products below wrap modulo 2^32 in the default unchecked context.
            uint temp = x ^ initKey;
            uint a = temp & 0x0000FFFF;
            uint b = temp >> 16;

            // The high half comes from a³+b² and the low half from a²+b³.
            temp = (a * a * a + b * b) & 0xFFFF0000;
            temp |= (a * a + b * b * b) & 0x0000FFFF;

            // The remainder lies in 0 to 89,999,999, so after adding SIM_GENB_MIN_OUT the code is
            // 10,000,000 to 99,999,999; e.g. x=1, initKey=0 gives a=1, b=0, temp=1, result
            // 10,000,001.
            temp %= 90000000;
            temp += SIM_GENB_MIN_OUT;

            return temp;
        }

        public static uint SimGen(uint x, int initKey)
        {
            // The cast keeps the bit pattern, so a key of -1 acts as 0xFFFFFFFF.
            return SimGen(x, (uint)initKey);
        }

        public static bool IsCorrectDevice(byte[] macBytes, Device device)
        {
            bool rst = true;
            // Only the first six bytes are compared; macBytes must hold at least six bytes and the
            // address twelve hex digits, or this throws.
            var deviceBytes = ConvertToByte(device.PhysicalAddress);
            for (int i = 0; i < 6; i++)
            {
                if (macBytes[i] != deviceBytes[i])
                {
                    rst = false;
                    break;
                }
            }
            return rst;
        }

        public static String ConvertToString(byte[] macBytes)
        {
            // Each of the first six bytes becomes two uppercase hex digits with no separator, e.g.
            // 0x0A becomes "0A"; extra bytes are ignored and fewer than six throw.
            return macBytes[0].ToString("X").PadLeft(2, '0') +
                macBytes[1].ToString("X").PadLeft(2, '0') +
                macBytes[2].ToString("X").PadLeft(2, '0') +
                macBytes[3].ToString("X").PadLeft(2, '0') +
                macBytes[4].ToString("X").PadLeft(2, '0') +
                macBytes[5].ToString("X").PadLeft(2, '0');
        }

        /// <summary>
        /// Inverse of ConvertToString and case-insensitive: characters past the twelfth are
        /// ignored, and a pair that is not hex makes Convert.ToByte throw.
        /// </summary>
        public static byte[] ConvertToByte(String macString)
        {
            // The input needs at least twelve hex characters.
            return new[] { Convert.ToByte(macString.Substring(0, 2), 16),
                Convert.ToByte(macString.Substring(2, 2), 16),
                Convert.ToByte(macString.Substring(4, 2), 16),
                Convert.ToByte(macString.Substring(6, 2), 16),
                Convert.ToByte(macString.Substring(8, 2), 16),
                Convert.ToByte(macString.Substring(10, 2), 16) };
        }

        /// <summary>
        /// Every byte is 0xFF, which sets it apart from Guid.Empty.
        /// </summary>
        public static Guid InvalidGuid = new Guid(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });

        /// <summary>
        /// 注册账号验证代码
        /// </summary>
        internal const uint P2pRegKey = 2014072410;

        #endregion

        #endregion
    }
}
