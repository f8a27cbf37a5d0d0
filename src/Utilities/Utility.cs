/*
 * Static helpers shared across the program. A tolerance-based double comparison underlies both
 * IsNearlyEqualTo and the generic inclusive or exclusive range test. Local IPv4 lookup feeds the
 * string and broadcast-address helpers, which turn a missing address into null or an empty string.
 * The remaining helpers format byte sizes and MAC addresses, delete files by regular expression
 * and find a typed ancestor in the WPF visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Text.RegularExpressions;

namespace Utilities
{
    static class Utility
    {
        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            T temp;
            temp = lhs;
            lhs = rhs;
            rhs = temp;
        }
        //~UTILITY API DEFINITIONS

        //~Extended Double Comparison
        public static int CompareDoubleTo(this double value1, double value2)
        {
            // The tolerance is the double machine epsilon applied to the absolute difference, not
            // scaled by the operands. For example, 0.1 + 0.2 against 0.3 differs by about 5.6e-17
            // and returns 0. A NaN operand fails the test and returns 1.
            double doubleResolution = 2.220446049250313e-16;
            double difference = value1 - value2;

            // within tolerance of resolution
            if (Math.Abs(difference) <= doubleResolution)
            {
                return 0;
            }
            // if difference is positive int greater than otherwise less
            return (difference < 0) ? -1 : 1;
        }

        //~Extended Double '=' Primitive
        public static bool IsNearlyEqualTo(this double value1, double value2)
        {
            return CompareDoubleTo(value1, value2) == 0;
        }

        //~Extended <=,>= Comparison for Generic Types Restricted to Primitives
        public static bool IsBetweenRange<T>(this T value, T lowerBound, T upperBound, bool doesIncludeBoundaries = true) where T : struct, IComparable<T>, IConvertible
        {
            // Doubles go through CompareDoubleTo, so a value within the tolerance of a bound
            // counts as equal to it. For example, with boundaries excluded, 1e-17 is not above a
            // lower bound of 0.
            if (value.GetType() == typeof(double))
            {
                var numberFormatInfo = System.Globalization.NumberFormatInfo.CurrentInfo;
                var valueDouble = value.ToDouble(numberFormatInfo);
                var lowerBoundDouble = lowerBound.ToDouble(numberFormatInfo);
                var upperBoundDouble = upperBound.ToDouble(numberFormatInfo);

                if (doesIncludeBoundaries)
                {
                    return (CompareDoubleTo(valueDouble, lowerBoundDouble) >= 0) && CompareDoubleTo(valueDouble, upperBoundDouble) <= 0;
                }
                return (CompareDoubleTo(valueDouble, lowerBoundDouble) > 0) && CompareDoubleTo(valueDouble, upperBoundDouble) < 0;
            }
            // Every other type, including float and decimal, uses exact CompareTo. If lowerBound
            // is above upperBound the result is always false.
            if (doesIncludeBoundaries)
            {
                return (value.CompareTo(lowerBound) >= 0) && value.CompareTo(upperBound) <= 0;
            }
            return (value.CompareTo(lowerBound) > 0) && value.CompareTo(upperBound) < 0;
        }

        public static string FormatByteSize(Int64 sizeInBytes)
        {
            String[] memSizes = { "Bytes", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            double dblSByte = sizeInBytes;
            // Divides by 1024 per step: 1536 gives "1.5KB", 1023 stays "1,023Bytes", 0 gives
            // "0Bytes", and negative sizes stay in Bytes.
            for (; i < memSizes.Length && dblSByte >= 1024; dblSByte /= 1024, i++)
            {
            }
            // #,0.# keeps at most one decimal place and uses the current culture's group and
            // decimal separators.
            return String.Format("{0:#,0.#}{1}", dblSByte, memSizes[i]);
        }

        public static IPAddress LocalIPAddress()
        {
            //~This is a quick and dirty way of doing it, this gives you the
            //~first ipv4 ip address. Of course doesn't have to be ipv4
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            // Returns the first IPv4 entry in the order DNS lists the host's addresses. IPv6
            // entries are skipped, and null means no IPv4 address was found.
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }

            return null;
        }

        public static String LocalIPAddressString()
        {
            var ip = LocalIPAddress();
            if (ip != null)
            {
                return ip.ToString();
            }
            else
            {
                // An empty string stands for "no IPv4 address".
                return String.Empty;
            }
        }

        public static IPAddress UDPBroadCastIPAddress()
        {
            var ipAddress = LocalIPAddress();
            if (ipAddress == null)
            {
                return null;
            }
            var ipBytes = ipAddress.GetAddressBytes();
            ipBytes[3] = 0xFF;
            return new IPAddress(ipBytes);
        }

        public static String UDPBroadCastIPAddressString()
        {
            var ip = UDPBroadCastIPAddress();
            if (ip != null)
            {
                return ip.ToString();
            }
            else
            {
                return String.Empty;
            }
        }

        public static String MacAddressToString(System.Net.NetworkInformation.PhysicalAddress mac)
        {
            // Writes two uppercase hex digits per byte, joined by colons, as in 00:1A:2B:3C:4D:5E.
            return String.Join(":", (from z in mac.GetAddressBytes() select z.ToString("X2")).ToArray());
        }

        public static void DeleteFilesInDirectory(string path, string searchPattern)
        {
            // searchPattern is a regular expression, not a wildcard. It is matched
            // case-insensitively anywhere in the full path that EnumerateFiles returns, and only
            // the top directory is scanned.
            var re = new Regex(searchPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            List<string> listFiles = (from file in Directory.EnumerateFiles(path) where re.IsMatch(file) select file ).ToList();
            foreach (string file in listFiles)
            {
                // A file that cannot be deleted is left in place and the rest are still tried. A
                // missing directory throws from EnumerateFiles before any file is deleted.
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }            
        }

        /// <summary>
        /// The search starts with element itself, so it is returned if already of type T. It then
        /// climbs with VisualTreeHelper.GetParent and returns null once the chain ends or reaches a
        /// parent that is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                var correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {                    
                    return correctlyTyped;
                }

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

          return null;

        }

    }
}
