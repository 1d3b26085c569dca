using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CYSAREX;
using Xunit;

namespace QuareVik.Tests
{
    /// <summary>
    /// Port 8888 and LCLayer's static events allow one service a run: every test that drives it
    /// shares this collection.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The service as Program creates it and OnStart starts it, with the ATM and the lane
    /// controller (LC) played over their links.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly int LcPort = int.Parse(File.ReadAllLines(Path.Combine(Dir, "server.ini"))
            .First(l => l.StartsWith("port=")).Substring(5));
        public static readonly Type[] Records =
        {
            typeof(LCLayer.AtmStateCode), typeof(LCLayer.OpenTurnFinishedData), typeof(LCLayer.ClosingTurnFinishedData),
            typeof(LCLayer.ActivationFinishedDataEx), typeof(LCLayer.PaymentCompleteData), typeof(Transaction)
        };

        public readonly BELDETECService Service = new BELDETECService(new string[0]);
        public Atm Atm;
        public Lc Lc;

        public ServiceFixture()
        {
            Service.ServiceStart();
        }

        public static string Status(int code, bool opened)
        {
            return $"<TerminalState AutomatStateCode=\"{code}\"><FiscalSession><Number>1</Number><IsOpened>{(opened ? "true" : "false")}</IsOpened></FiscalSession></TerminalState>";
        }

        /// <summary>The LC and the ATM leave, once the service has seen the ATM go.</summary>
        public void Leave()
        {
            Lc?.Dispose();
            Lc = null;
            if (Atm == null) return;
            Atm.Dispose();
            Atm = null;
            // The service stops the LC link when the ATM leaves.
            Wait(() => !Lc.Reachable());
            Thread.Sleep(200);
        }

        /// <summary>
        /// A new ATM, with no stored records but those kept, answers the start handshake with the
        /// given status; then the LC connects.
        /// </summary>
        public void Start(int code = 9, bool opened = false, params Type[] keep)
        {
            Leave();
            foreach (Type record in Records.Except(keep)) Helper.RemoveXML(record);
            Atm = new Atm();
            Atm.Expect(0x01);
            Atm.Answer(0x01, "<VersionData><AutomatName>APP</AutomatName></VersionData>");
            Atm.Expect(0x46);
            Atm.Answer(0x46, Status(code, opened));
            ConnectLc();
        }

        static int turnIndex = 100;
        public static int NextTurnIndex() => ++turnIndex;

        public static string Report(string type, int index, int fdNumber, string sums = "")
        {
            return $"<Report Type=\"{type}\"><FDnumber>{fdNumber}</FDnumber><SessionNumber>99991234567890-{index}</SessionNumber><Receipt>5</Receipt>{sums}</Report>";
        }

        /// <summary>Opens a turn as the LC and the ATM do; the opening report's FDnumber is given.</summary>
        public string OpenTurn(int fdNumber = 120)
        {
            string uuid = Guid.NewGuid().ToString();
            Assert.Equal(0, Lc.Query("STARTOPENINGTURN", "turn_uuid=" + uuid).Code);
            Atm.Expect(0x4B);
            Atm.Answer(0x4B);
            Atm.Send(0x5E, Report("OpenSession", NextTurnIndex(), fdNumber));
            Lc.Signal("OpeningTurnFinished");
            WaitState("4");
            return uuid;
        }

        /// <summary>
        /// The service sends a turn's signal before it stores the record and sets the state, so
        /// the LC waits for the state before its next request.
        /// </summary>
        public void WaitState(string state) => Wait(() => Lc.Query("GETSTATUS")["state_code"] == state);

        public void ConnectLc()
        {
            Wait(Lc.Reachable);
            Lc = new Lc();
            // The answer comes after the connected status, so the service knows the LC is there.
            Lc.Query("GETSTATUS");
        }

        public static void Wait(Func<bool> condition)
        {
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 100, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Lc?.Dispose();
            Atm?.Dispose();
        }
    }

    /// <summary>Messages that arrived and were not taken yet, taken by a match in order.</summary>
    public class Inbox<T>
    {
        readonly List<T> items = new List<T>();

        public void Add(T item)
        {
            lock (items)
            {
                items.Add(item);
                Monitor.PulseAll(items);
            }
        }

        public T Take(Func<T, bool> match, string what, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (items)
            {
                while (true)
                {
                    int i = items.FindIndex(x => match(x));
                    if (i >= 0)
                    {
                        T item = items[i];
                        items.RemoveAt(i);
                        return item;
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(items, left))
                        throw new Xunit.Sdk.XunitException($"no {what}; arrived: " + string.Join(" | ", items));
                }
            }
        }

        public bool None(Func<T, bool> match, int ms = 700)
        {
            Thread.Sleep(ms);
            lock (items) return !items.Any(match);
        }
    }

    public class Frame
    {
        public byte Command;
        public string Payload;
        public override string ToString() => Command.ToString("X2") + " " + Payload;
    }

    /// <summary>The ATM's end of the port 8888 link, framed as T.cs reads frames.</summary>
    public class Atm : IDisposable
    {
        readonly TcpClient client = new TcpClient("127.0.0.1", 8888);
        public readonly Inbox<Frame> Frames = new Inbox<Frame>();
        byte packNum;

        public Atm()
        {
            new Thread(Receive) { IsBackground = true }.Start();
        }

        void Receive()
        {
            try
            {
                var reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    if (reader.ReadByte() != 0xAA || reader.ReadByte() != 0x55 || reader.ReadByte() != 0xAA) continue;
                    reader.ReadBytes(3);
                    int len = reader.ReadUInt16();
                    byte command = reader.ReadByte();
                    byte[] payload = reader.ReadBytes(len - 1);
                    reader.ReadByte();
                    Frames.Add(new Frame { Command = command, Payload = Encoding.UTF8.GetString(payload) });
                }
            }
            catch (Exception) { }
        }

        public Frame Expect(byte command) => Frames.Take(f => f.Command == command, command.ToString("X2"));

        public bool None(byte command) => Frames.None(f => f.Command == command);

        /// <summary>An event or report of the ATM: command and XML.</summary>
        public void Send(byte command, string xml) => Write(command, Encoding.UTF8.GetBytes(xml));

        /// <summary>
        /// An answer to a command of the service: command, error code, XML. Like the device, it
        /// takes a moment: the service marks its operation as started only after the command has
        /// gone out.
        /// </summary>
        public void Answer(byte command, string xml = "", byte error = 0)
        {
            Thread.Sleep(100);
            Write(command, new[] { error }.Concat(Encoding.UTF8.GetBytes(xml)).ToArray());
        }

        void Write(byte command, byte[] payload)
        {
            int len = payload.Length + 1;
            byte[] frame = new byte[] { 0xAA, 0x55, 0xAA, ++packNum, 0, 0, (byte)len, (byte)(len >> 8), command }
                .Concat(payload).Concat(new byte[1]).ToArray();
            frame[frame.Length - 1] = Helper.CRC8(frame, frame.Length - 1);
            client.GetStream().Write(frame, 0, frame.Length);
        }

        public void Dispose() => client.Close();
    }

    /// <summary>
    /// A line of the LC link: RESPONSE code text params, or SIGNAL name params; an array repeats
    /// its name.
    /// </summary>
    public class Message
    {
        public string[] Fields;
        public bool IsResponse => Fields[0] == "RESPONSE";
        public string Name => Fields[1];
        public int Code => int.Parse(Fields[1]);
        public string Text => Unescape(Fields[2]);
        public string[] All(string name) => Fields.Skip(IsResponse ? 3 : 2).Where(f => f.StartsWith(name + "="))
            .Select(f => Unescape(f.Substring(name.Length + 1))).ToArray();
        static string Unescape(string value) => Regex.Replace(value, @"\\(.)",
            e => e.Groups[1].Value == "t" ? "\t" : e.Groups[1].Value == "r" ? "\r" : e.Groups[1].Value == "n" ? "\n" : e.Groups[1].Value);
        public string this[string name] => All(name).FirstOrDefault();
        public override string ToString() => string.Join(" ", Fields);
    }

    /// <summary>The lane controller's end of the stand-in library's line link.</summary>
    public class Lc : IDisposable
    {
        readonly TcpClient client = new TcpClient("127.0.0.1", ServiceFixture.LcPort);
        readonly StreamWriter writer;
        public readonly Inbox<Message> Messages = new Inbox<Message>();

        public Lc()
        {
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) Messages.Add(new Message { Fields = line.Split('\t') });
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static bool Reachable()
        {
            try
            {
                using (new TcpClient("127.0.0.1", ServiceFixture.LcPort)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Send(string command, params string[] parameters)
        {
            writer.WriteLine(string.Join("\t", new[] { command }.Concat(parameters)));
        }

        public Message Response() => Messages.Take(m => m.IsResponse, "response");

        public Message Query(string command, params string[] parameters)
        {
            Send(command, parameters);
            return Response();
        }

        public Message Signal(string name) => Messages.Take(m => !m.IsResponse && m.Name == name, name);

        public bool NoSignal(string name) => Messages.None(m => !m.IsResponse && m.Name == name);

        public void Dispose() => client.Close();
    }
}
