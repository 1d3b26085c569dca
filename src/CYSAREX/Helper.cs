/*
 * Static extension helpers for persisting objects as XML files named after their type in the
 * application's base directory, logging through NLog together with System.Diagnostics.Trace,
 * reflecting an object's public members into a dictionary, and building checksummed binary
 * packets. GeneratePack builds packets by growing a byte array with the Append overloads, then
 * computes CRC8 over part of the array and stores it in the last byte. The XML helpers log every
 * exception and report it by returning false. The hex and string helpers format buffers for trace
 * output.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace CYSAREX
{
    public static class Helper
    {
        /// <summary>
        /// One NLog logger for the class; the XML helpers send their caught exceptions to it.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static bool RemoveXML(this Type type)
        {
            try
            {
                string strExeFilePath = System.AppDomain.CurrentDomain.BaseDirectory;
                // The file path is the base directory plus the bare type name, so two types with
                // the same name in different namespaces share one file.
                File.Delete(Path.Combine(strExeFilePath, type.Name + ".xml"));
            }
            catch (System.Exception e)
            {
                logger.Error(e, "Исключение при удалении файла.");
                return false;
            }
            return true;
        }

        public static bool ReadXML(this Type type, out object o)
        {
            // If loading or deserialising fails, o is left as a plain new object rather than null,
            // so callers must check the return value before casting.
            o = new object();
            try
            {
                var strExeFilePath = System.AppDomain.CurrentDomain.BaseDirectory;
                var doc = new XmlDocument();
                doc.Load(Path.Combine(strExeFilePath, type.Name + ".xml"));
                var serializer = new XmlSerializer(type);
                o = serializer.Deserialize(new XmlNodeReader(doc));
            }
            catch (System.Exception e)
            {
                logger.Error(e, "Исключение при чтении из файла.");
                return false;
            }
            return true;
        }

        public static bool WriteXML(this Type type, object o)
        {
            try
            {
                var strExeFilePath = System.AppDomain.CurrentDomain.BaseDirectory;
                var serializer = new XmlSerializer(type);

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineOnAttributes = true;
                // Creating the writer overwrites any existing file of the same name.
                using (XmlWriter writer = XmlWriter.Create(Path.Combine(strExeFilePath, type.Name + ".xml"), settings))
                    serializer.Serialize(writer, o);
            }
            catch (System.Exception e)
            {
                logger.Error(e, "Исключение при записи в файл.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Public instance and static fields come first, then public properties, keyed by member
        /// name; null input gives null rather than an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> GetDic(this object o)
        {
            if (o == null) return null;
            Dictionary<string, object> d = new Dictionary<string, object>();
            Type type = o.GetType();
            FieldInfo[] fi = type.GetFields();
            for (int i = 0; i < fi.Length; ++i)
            {
                string f = fi[i].Name;
                object val = fi[i].GetValue(o);
                d.Add(f, val);
            }
            PropertyInfo[] pi = type.GetProperties();
            for (int i = 0; i < pi.Length; ++i)
            {
                string f = pi[i].Name;
                object val = pi[i].GetValue(o);
                d.Add(f, val);
            }
            return d;
        }

        public static void TraceDic(this Dictionary<string, object> dic, Logger l)
        {
            if (dic == null) return;
            string s = "";
            foreach (KeyValuePair<string, object> item in dic)
                s += "   " + item.Key + " = " + item.Value + "\r\n";
            Trace1(l, s);
        }

        public static void Trace1(this Logger l, string s)
        {
            System.Diagnostics.Trace.WriteLine(s);
            l.Trace(s);
        }

        public static void Error1(this Logger l, string s)
        {
            System.Diagnostics.Trace.WriteLine("ERROR: " + s);
            l.Error(s);
        }

        public static string GetISOTime(this DateTime dt)
        {
            // The K specifier gives "Z" for UTC values, an offset such as "+03:00" for local
            // values, and nothing for Unspecified ones.
            return dt.ToString("yyyy-MM-ddTHH:mm:ssK");
        }

        public static DateTime GetDateTime(this double s)
        {
            // Treats s as seconds since 1970-01-01; the result has DateTimeKind.Unspecified, so
            // 86400 gives 1970-01-02 00:00:00.
            return new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(s);
        }

        public static byte[] GeneratePack(byte pack_num, byte command, string xml)
        {
            byte HEADER = 0xAA;
            // The header is AA 55 AA, then the packet number at index 3, two zero bytes, and a
            // one-byte length at index 6 that stays 0xFF when the longer form is needed.
            var arr = new byte[] { HEADER, 0x55, HEADER, 0, 0, 0, 0xFF };
            arr[3] = pack_num;
            // xml.Length counts characters, and Append encodes them as ASCII at one byte each, so
            // this equals the byte count plus one.
            int xmllen = xml.Length + 1;
            if (xmllen < 0xFF)
                arr[6] = (byte)xmllen;
            else
            {
                // Two ASCII spaces reserve room for the 16-bit length, and the next two lines then
                // overwrite them.
                arr = Append(arr, "  ");
                // Little-endian 16-bit length; for a 300-character xml, 301 = 0x012D gives
                // arr[7]=0x2D and arr[8]=0x01.
                arr[7] = (byte)(xmllen & 0xFF);
                arr[8] = (byte)((xmllen >> 8) & 0xFF);
            }
            arr = Append(arr, command);
            arr = Append(arr, xml);
            // The placeholder byte is overwritten by the checksum of every byte before it, counted
            // from index 8.
            arr = Append(arr, " ");
            // In the short form the checksum starts at the first xml byte after the command byte
            // at index 7; in the long form index 8 is the high length byte, so the checksum covers
            // it and the command too.
            arr[arr.Length - 1] = CRC8(arr, arr.Length - 1);
            return arr;
        }

        public static byte[] GeneratePack(byte pack_num, byte command, byte[] arr)
        {
            byte HEADER = 0xAA;
            var a = new byte[] { HEADER, 0x55, HEADER, 0, 0, 0, 0xFF };
            a[3] = pack_num;
            // Same layout as the string overload, except the payload bytes are copied as they are,
            // with no ASCII encoding.
            int arrlen = arr.Length + 1;
            if (arrlen < 0xFF)
                a[6] = (byte)arrlen;
            else
            {
                a = Append(a, "  ");
                a[7] = (byte)(arrlen & 0xFF);
                a[8] = (byte)((arrlen >> 8) & 0xFF);
            }
            a = Append(a, command);
            a = Append(a, arr);
            a = Append(a, " ");
            a[a.Length - 1] = CRC8(a, a.Length - 1);
            return a;
        }

        /// <summary>
        /// CRC-8 with polynomial 0x31 and initial value 0xDE, most significant bit first, with no
        /// final XOR, over buf[8] to buf[len-1]; len must be at least 8, and exactly 8 returns
        /// 0xDE.
        /// </summary>
        public static byte CRC8(byte[] buf, int len)
        {
            byte CRC8_INIT = 0xDE, CRC8_POLY = 0x31;
            byte crc8 = CRC8_INIT;
            int i;
            int pi = 8;
            len -= pi;
            while (len-- != 0)
            {
                crc8 ^= buf[pi++];
                for (i = 0; i < 8; i++)
                    if ((crc8 & 0x80) != 0) crc8 = (byte)((crc8 << 1) ^ CRC8_POLY);
                    else crc8 <<= 1;
            }
            return crc8;
        }

        public static string BAToStr(this byte[] ba, int size)
        {
            return Encoding.UTF8.GetString(ba, 0, size);
        }

        public static string ToString1(this decimal d)
        {
            // The "0." pattern rounds to a whole number and prints no decimal point, so 12.7
            // becomes "13".
            return string.Format("{0:0.}", d);
        }

        public static byte[] Append(this byte[] buffer, string s)
        {
            // ASCIIEncoding turns each character outside 0–127 into '?', keeping one byte per
            // character.
            var encoding = new ASCIIEncoding();
            var stringBytes = encoding.GetBytes(s);
            return Append(buffer, stringBytes);
        }

        public static byte[] Append(this byte[] buffer, byte[] b)
        {
            int capacity = buffer.Count();
            // Array.Resize puts the data in a new array whenever the length changes, so callers
            // must keep the returned array, as GeneratePack does.
            Array.Resize(ref buffer, b.Count() + capacity);

            // copy data into buffer
            Array.Copy(b, 0, buffer, capacity, b.Count());
            return buffer;
        }
        public static byte[] Append(this byte[] buffer, byte nb)
        {
            int capacity = buffer.Count();
            Array.Resize(ref buffer, capacity + 1);
            buffer[capacity] = nb;
            return buffer;
        }

        public static string Hex<T>(this T v)
        {
            // Convert.ToByte throws for values outside 0–255; 10 gives "0A".
            return Convert.ToByte(v).ToString("X2");
        }

        public static string GetHex(this byte[] Buffer, int size)
        {
            string digits = "0123456789ABCDEF";
            string hex = string.Empty;
            for (int i = 0; i < size; i++)
            {
                hex += "0x";
                // High nibble, then low nibble; 0x3C gives "0x3C, ", and a trailing comma and
                // space follow even the last byte.
                hex += digits[Buffer[i] >> 4];
                hex += digits[Buffer[i] & 0xF];
                hex += ", ";
            }
            return hex;
        }

        public static void TraceHex(this byte[] Buffer, int size)
        {
            Trace.WriteLine(Buffer.GetHex(size));
        }

        public static string ToHex(this string str)
        {
            string s = string.Empty;
            for (int i = 0; i < str.Length; i++)
            {
                // Casting a char to byte keeps only its low eight bits, and the digits are
                // lowercase, so 'A' gives "0x41, ".
                s += "0x" + ((byte)str[i]).ToString("x2") + ", ";
            }
            return s;
        }
    }
}
