// Stand-in for the payment automaton (ATM), not the device itself: it connects to the service on
// 127.0.0.1:8888, prints every frame it receives and sends each line typed or piped to it as one
// frame. It gives no answers of its own; the XML comes from its input.
//   CC [EE] payload   command byte CC in hex, an optional error byte EE in hex (answers carry
//                     one), then the payload text
//   wait CC           waits until a frame with command CC arrives (each arrival serves one wait)
// Blank lines and lines starting with # are skipped. At the end of its input it stays connected
// until the service closes the link or the program is killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CYSAREX;

namespace AtmStub
{
    static class Program
    {
        static readonly List<byte> Arrived = new List<byte>();
        static byte PackNum;

        static void Main()
        {
            var client = new TcpClient("127.0.0.1", 8888);
            var stream = client.GetStream();
            new Thread(() => Receive(stream)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(new[] { ' ' }, 2);
                if (parts[0] == "wait") Wait(Convert.ToByte(parts[1], 16));
                else Send(stream, parts);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        static void Wait(byte command)
        {
            lock (Arrived)
            {
                while (!Arrived.Remove(command)) Monitor.Wait(Arrived);
            }
        }

        static void Send(Stream stream, string[] parts)
        {
            byte command = Convert.ToByte(parts[0], 16);
            string rest = parts.Length > 1 ? parts[1] : "";
            var payload = new List<byte>();
            string[] words = rest.Split(new[] { ' ' }, 2);
            if (words[0].Length == 2 && words[0].All(Uri.IsHexDigit))
            {
                payload.Add(Convert.ToByte(words[0], 16));
                rest = words.Length > 1 ? words[1] : "";
            }
            payload.AddRange(Encoding.UTF8.GetBytes(rest));
            int len = payload.Count + 1;
            var frame = new List<byte> { 0xAA, 0x55, 0xAA, ++PackNum, 0, 0, (byte)len, (byte)(len >> 8), command };
            frame.AddRange(payload);
            frame.Add(0);
            byte[] bytes = frame.ToArray();
            bytes[bytes.Length - 1] = Helper.CRC8(bytes, bytes.Length - 1);
            Console.WriteLine(">> #{0} {1:X2} {2}", PackNum, command, Show(payload.ToArray()));
            stream.Write(bytes, 0, bytes.Length);
        }

        static void Receive(Stream stream)
        {
            try
            {
                var reader = new BinaryReader(stream);
                while (true)
                {
                    if (reader.ReadByte() != 0xAA || reader.ReadByte() != 0x55 || reader.ReadByte() != 0xAA) continue;
                    byte pn = reader.ReadByte();
                    reader.ReadUInt16(); // ATM number
                    int len = reader.ReadUInt16();
                    byte command = reader.ReadByte();
                    byte[] payload = reader.ReadBytes(Math.Max(len - 1, 0));
                    reader.ReadByte(); // CRC
                    Console.WriteLine("<< #{0} {1:X2} {2}", pn, command, Show(payload));
                    lock (Arrived)
                    {
                        Arrived.Add(command);
                        Monitor.PulseAll(Arrived);
                    }
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            Console.WriteLine("closed");
            Environment.Exit(0);
        }

        static string Show(byte[] payload)
        {
            return string.Concat(Encoding.UTF8.GetString(payload).Select(c => c < ' ' ? string.Format("\\x{0:X2}", (int)c) : c.ToString()));
        }
    }
}
