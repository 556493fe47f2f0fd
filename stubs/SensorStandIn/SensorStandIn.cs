// A stand-in for a networked six-axis force/torque sensor (a Net F/T, or an Axia), for running the
// driver where no sensor is. On one address it serves what src/NetFTSensor.cs and the NetFT
// replacement talk to, as ../shared/sensor-wire.md sets out: HTTP on port 80, RDT over UDP on port
// 49152, the TCP command port 49151 and, for an Axia, telnet on port 23. It checks no login.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SensorStandIn
    {
        private const int NUM_GAGES = 6;
        private static readonly String[][] filters =
            { new[] { "0", "No filter" }, new[] { "3", "360 Hz" }, new[] { "5", "90 Hz" }, new[] { "12", "5 Hz" } };

        private readonly IPAddress address;
        private readonly String type;
        private readonly int[] ftCounts;
        private readonly int[] gageCounts;
        private int[] bias = new int[NUM_GAGES];
        private readonly ConcurrentDictionary<String, String> settings = new ConcurrentDictionary<String, String>();
        private readonly ConcurrentDictionary<String, String> calibration = new ConcurrentDictionary<String, String>();

        private HttpListener http;
        private UdpClient rdt;
        private TcpListener commandPort;
        private TcpListener telnetPort;
        private volatile bool running;

        // the one RDT stream: where it goes, what it carries, its sequence numbers
        private readonly object streamLock = new object();
        private readonly AutoResetEvent streamStarted = new AutoResetEvent(false);
        private IPEndPoint streamTo;
        private bool gageOutput;
        private UInt32 rdtSequence;
        private UInt32 ftSequence;

        public SensorStandIn(IPAddress address, String type, int[] ftCounts, int[] gageCounts)
        {
            this.address = address;
            this.type = type;
            this.ftCounts = ftCounts;
            this.gageCounts = gageCounts;

            settings["setuserfilter"] = "0";
            if (type == "Axia")
                settings["setiirshift"] = "0";
            settings["comrdtrate"] = "100";
            settings["comrdte"] = "True";
            settings["comrdtbsiz"] = "1";
            settings["netmac"] = "00:16:BD:00:00:01";
            settings["netdhcp"] = "False";
            settings["setcalsel"] = "0";

            calibration["calsn"] = "FT00001";
            calibration["caltype"] = "SI-100-5";
            calibration["calfu"] = "N";
            calibration["caltu"] = "Nm";
            calibration["calcpf"] = "1000000";
            calibration["calcpt"] = "1000";
            calibration["calmr"] = "100,100,200,5,5,2.5";
        }

        // address [type] [six force/torque counts] [six gage counts]
        public static void Main(String[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: SensorStandIn ADDRESS [\"Net F/T\"|Axia] [6 force/torque counts] [6 gage counts]");
                return;
            }
            String type = args.Length > 1 ? args[1] : "Net F/T";
            int[] ftCounts = args.Length >= 8 ? Array.ConvertAll(args[2..8], int.Parse)
                : new[] { 1000000, 2000000, -3000000, 4000, 5000, -6000 };
            int[] gageCounts = args.Length >= 14 ? Array.ConvertAll(args[8..14], int.Parse)
                : new[] { 100, -200, 300, -1, 500, -600 };
            new SensorStandIn(IPAddress.Parse(args[0]), type, ftCounts, gageCounts).Start();
            Console.WriteLine("Stand-in " + type + " sensor on " + args[0] + " until stopped");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            running = true;
            http = new HttpListener();
            http.Prefixes.Add("http://" + address + ":80/");
            http.Start();
            rdt = new UdpClient(new IPEndPoint(address, 49152));
            commandPort = new TcpListener(address, 49151);
            commandPort.Start();
            run(serveHttp);
            run(receiveRdtCommands);
            run(sendRdtRecords);
            run(() => accept(commandPort, serveCommands));
            if (type == "Axia")
            {
                telnetPort = new TcpListener(address, 23);
                telnetPort.Start();
                run(() => accept(telnetPort, serveTelnet));
            }
        }

        public void Stop()
        {
            running = false;
            http.Close();
            rdt.Close();
            commandPort.Stop();
            telnetPort?.Stop();
            streamStarted.Set();
        }

        // Each service runs on a thread of its own; a closed socket or a client gone ends it.
        private static void run(Action service)
        {
            new Thread(() =>
            {
                try { service(); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private void accept(TcpListener listener, Action<NetworkStream> serve)
        {
            while (running)
            {
                TcpClient client = listener.AcceptTcpClient();
                run(() => { using (client) serve(client.GetStream()); });
            }
        }

        private int rate()
        {
            return int.Parse(settings["comrdtrate"]);
        }

        private void serveHttp()
        {
            while (running)
            {
                HttpListenerContext context = http.GetContext();
                String body = "";
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/setting.htm":
                        body = "<html><body><h1>" + type + " settings</h1><select name=\"setuserfilter\">"
                            + String.Concat(filters.Select(f => "<option value=\"" + f[0] + "\">" + f[1] + "</option>"))
                            + "</select></body></html>";
                        break;
                    case "/netftapi2.xml":
                        body = xml("netft", settings);
                        break;
                    case "/netftcalapi.xml":
                        body = xml("netcalibration", calibration);
                        break;
                    case "/setting.cgi":
                        write(context.Request.QueryString);
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        break;
                }
                Byte[] bytes = Encoding.ASCII.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static String xml(String root, ConcurrentDictionary<String, String> values)
        {
            return "<?xml version=\"1.0\"?><" + root + ">"
                + String.Concat(values.Select(v => "<" + v.Key + ">" + v.Value + "</" + v.Key + ">"))
                + "</" + root + ">";
        }

        // setting.cgi: the bias vector, or any setting that netftapi2.xml shows
        private void write(NameValueCollection query)
        {
            foreach (String name in query.AllKeys)
            {
                if (name == "setbias")
                    bias = Array.ConvertAll(query[name].Split(','), int.Parse);
                else if (settings.ContainsKey(name))
                    settings[name] = query[name];
                // an Axia shows its filter under setiirshift too
                if (name == "setuserfilter" && settings.ContainsKey("setiirshift"))
                    settings["setiirshift"] = query[name];
            }
        }

        // RDT requests: 0x0000 stops the stream, 0x0002 starts force/torque and 0x0102 gage output
        private void receiveRdtCommands()
        {
            while (running)
            {
                IPEndPoint from = null;
                Byte[] request = rdt.Receive(ref from);
                if (request.Length < 8 || BinaryPrimitives.ReadUInt16BigEndian(request) != 0x1234)
                    continue;
                // The sample count in bytes 4 to 7 of the request is ignored here, so a started
                // stream runs until a stop command arrives; a Net F/T instead sends only that many
                // records when the count is not zero.
                UInt16 command = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(2));
                lock (streamLock)
                {
                    if (command == 0x0000)
                        streamTo = null;
                    else if (command == 0x0002 || command == 0x0102)
                    {
                        streamTo = from;
                        gageOutput = command == 0x0102;
                        rdtSequence = 0;
                    }
                }
                streamStarted.Set();
            }
        }

        // One record at once when a stream starts, then one each 1/rate of a second
        private void sendRdtRecords()
        {
            Byte[] record = new Byte[36];
            while (running)
            {
                lock (streamLock)
                {
                    if (streamTo != null)
                    {
                        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(0), ++rdtSequence);
                        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(4), ++ftSequence);
                        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8), 0); // status: no fault
                        for (int i = 0; i < NUM_GAGES; i++)
                            BinaryPrimitives.WriteInt32BigEndian(record.AsSpan(12 + 4 * i),
                                gageOutput ? gageCounts[i] : ftCounts[i] - bias[i]);
                        rdt.Send(record, record.Length, streamTo);
                    }
                }
                streamStarted.WaitOne(1000 / rate());
            }
        }

        // Read force/torque commands of 20 bytes; bit 0 of byte 19 biases the output
        private void serveCommands(NetworkStream stream)
        {
            Byte[] command = new Byte[20];
            while (stream.ReadAtLeast(command, command.Length, false) == command.Length)
            {
                if (command[0] == 0 && (command[19] & 1) != 0)
                    bias = (int[])ftCounts.Clone();
            }
        }

        private void serveTelnet(NetworkStream stream)
        {
            send(stream, "\xFF\xFB\x03login: "); // IAC WILL 3
            readLine(stream);
            send(stream, "password: ");
            readLine(stream);
            send(stream, ">");
            while (running)
            {
                String line = readLine(stream);
                if (!line.StartsWith("c "))
                    continue;
                send(stream, line + "\r\nGage counts in hex, then two status fields; a blank line stops\r\n"
                    + "G0     G1     G2     G3     G4     G5     S0 S1\r\n"
                    + "------ ------ ------ ------ ------ ------ -- --\r\n\r\n");
                // 24-bit two's complement values, until a blank line arrives or the stand-in stops
                while (running && (!stream.DataAvailable || readLine(stream).Length > 0))
                {
                    send(stream, ">" + String.Join(" ", gageCounts.Select(c => (c & 0xFFFFFF).ToString("X6"))) + " 00 00\r\n");
                    Thread.Sleep(1000 / rate());
                }
            }
        }

        private static void send(NetworkStream stream, String text)
        {
            Byte[] bytes = Encoding.Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // A line without its CR LF, telnet commands (IAC and two bytes) left out
        private static String readLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b == -1)
                    throw new System.IO.EndOfStreamException();
                if (b == 255)
                {
                    stream.ReadByte();
                    stream.ReadByte();
                }
                else if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }
    }
}
