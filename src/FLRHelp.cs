/*
 * Helpers for a checksummed ASCII command protocol and for decoding detector readings. The
 * checksum is the sum of the preceding bytes modulo 256, written as three decimal digits. Create
 * appends it and the Verify methods check it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelteTor.Modules
{
    public class FLRHelp
    {
        /// <summary>
        /// Trailing whitespace is trimmed first. The last three characters are then read as the
        /// checksum, and every earlier byte is summed.
        /// </summary>
        public static bool VerifyCheck(string value)
        {
            value = value.TrimEnd();
            byte[] arr = Encoding.ASCII.GetBytes(value);
            // 移除数组后三个字节
            int size = arr.Length - 3;
            // 计算字节时
            var sum = arr.Take(size).Sum(b => b);
            return sum % 256 == Convert.ToInt32(Encoding.ASCII.GetString(arr.Skip(size).Take(3).ToArray()));
        }
        /// <summary>
        /// The last four bytes are left out of the sum, and the first three of them are read as the
        /// checksum, so the final byte is neither summed nor checked.
        /// </summary>
        public static bool VerifyChecksum(byte[] data)
        {
            // 移除数组后四个字节
            int size = data.Length - 4;
            // 计算字节时
            var sum = data.Take(size).Sum(b => b);
            return sum % 256 == Convert.ToInt32(Encoding.ASCII.GetString(data.Skip(size).Take(3).ToArray()));
        }

        public static void Parse(string value)
        {
            
        }

        /// <summary>
        /// Builds '!', the device id, ai, pfc as two digits, and the value right-aligned in six
        /// characters, then appends the checksum and LF. Create(1, 0, 5, "12") gives "!1005    12",
        /// whose bytes sum to 458, so 202 is appended.
        /// </summary>
        public static string Create(int deviceId, int ai, int pfc, string value)
        {
            value ??= "";
            value = value.PadLeft(6, ' ');
            string packet = $"!{deviceId}{ai}{pfc.ToString().PadLeft(2, '0')}{value}";
            int checksum = CalculateChecksum(Encoding.ASCII.GetBytes(packet));
            packet += checksum.ToString().PadLeft(3, '0');
            packet += "\n";
            return packet;
        }
        static int CalculateChecksum(byte[] data)
        {
            return data.Sum(b => b) % 256;
        }


        /// <summary>
        /// Bit 23 marks a negative 24-bit value, whose magnitude is recovered by two's complement,
        /// and the result is the count divided by 1000. "FFFFFF" gives -1, so -0.001, and "0003E8"
        /// gives 1000, so 1.0.
        /// </summary>
        public static double ConvertComplementToMicroAU(string hexValue)
        {
            int value = Convert.ToInt32(hexValue, 16);
            bool isNegative = (value & 0x800000) != 0;
            if (isNegative)
            {
                value = -(~(value - 1) & 0xFFFFFF);
            }
            return value / Math.Pow(10, 6) * 1000;
        }

        /// <summary>
        /// The first two characters are read as binary and the next four as decimal, so "011234"
        /// stores state 1 and wavelength 1234. A short or malformed string is logged and gives
        /// false.
        /// </summary>
        public static bool ConvertToUVStatus(Dictionary<string, double> state, string value)
        {
            try
            {
                state["UV灯状态"] = Convert.ToInt32(value.Substring(0, 2), 2);
                state["UV当前波长"] = Convert.ToInt32(value.Substring(2, 4));
                return true;
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// With ai "0", characters 0-2 go to UV波长2 and characters 3-5 go to UV波长1. With ai "1",
        /// characters 3-5 go to UV波长3. Only positive values are stored, and arr lists the keys
        /// written, so "254000" with ai "0" stores only UV波长2 = 254.
        /// </summary>
        public static bool ConvertToWaveLength(Dictionary<string, double> state, string ai, string value, out List<string> arr)
        {
            arr = new List<string>();
            try
            {
                if (ai == "0")
                {
                    var i1 = Convert.ToInt32(value.Substring(0, 3));
                    if (i1 > 0)
                    {
                        state["UV波长2"] = i1;
                        arr.Add("UV波长2");
                    }
                    var i = Convert.ToInt32(value.Substring(3, 3));
                    if (i > 0)
                    {
                        state["UV波长1"] = i;
                        arr.Add("UV波长1");
                    }
                }
                else if (ai == "1")
                {
                    var i1 = Convert.ToInt32(value.Substring(3, 3));
                    if (i1 > 0)
                    {
                        state["UV波长3"] = i1;
                        arr.Add("UV波长3");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }
            return false;
        }

        public static void ConvertComplementToMicroState(string hexValue)
        {
            int value = Convert.ToInt32(hexValue, 16);
            bool isNegative = (value & 0x800000) != 0;
            if (isNegative)
            {
                value = -(~(value - 1) & 0xFFFFFF);
            }
        }
    }
}
