// The operations of NetFTSensor, each driven as its callers do against the stand-in sensor
// running in process; each test class has a stand-in of its own on its own loopback address.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiteDor;
using Stubs;
using Xunit;

namespace MiteDor.Tests
{
    internal static class Sensors
    {
        // counts per force 1000000 and per torque 1000, as the stand-in's calibration holds them
        internal static readonly int[] FtCounts = { 2000000, -500000, 1500000, 3000, -250, 1000 };
        internal static readonly float[] FtFrame = { 2, -0.5f, 1.5f, 3, -0.25f, 1, 0 };
        internal static readonly int[] GageCounts = { 100, -200, 300, -1, 8388607, -8388608 };
        /// <summary>
        /// Gage frames carry the raw counts with no scaling, followed by the status zero.
        /// </summary>
        internal static readonly float[] GageFrame = { 100, -200, 300, -1, 8388607, -8388608, 0 };

        internal static SensorStandIn Start(String address, String type)
        {
            SensorStandIn standIn = new SensorStandIn(IPAddress.Parse(address), type, FtCounts, GageCounts);
            standIn.Start();
            return standIn;
        }

        /// <summary>
        /// Polls every 10 ms for up to 3 s, then asserts one last evaluation. A condition that
        /// turns true right at the deadline still passes, and one that never does fails the
        /// assertion instead of hanging.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 3000)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>
        /// Calls readNextFrame again on every poll, so frames left over from before a mode change
        /// or a bias are waited out. All seven values must match exactly.
        /// </summary>
        internal static void WaitForFrame(IxleDex sensor, float[] frame)
        {
            WaitFor(() => sensor.readNextFrame().SequenceEqual(frame));
        }

        /// <summary>
        /// Reads a private instance field by name through reflection. If the field is renamed,
        /// GetField returns null and the call throws NullReferenceException.
        /// </summary>
        internal static T Field<T>(NetFTSensor sensor, String name)
        {
            return (T)typeof(NetFTSensor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sensor);
        }

        // Once the output has stopped, no more records reach the client
        internal static void AssertOutputStops(UdpClient client)
        {
            Thread.Sleep(50);
            IPEndPoint from = null;
            while (client.Available > 0)
                client.Receive(ref from);
            Thread.Sleep(200);
            Assert.Equal(0, client.Available);
        }
    }

    public class StreamTests
    {
        private const String Address = "127.0.0.11";

        static StreamTests()
        {
            Sensors.Start(Address, "Net F/T");
        }

        /// <summary>
        /// A 36-byte record is three big-endian 32-bit header words plus six 32-bit counts. The
        /// receive timeout makes a missing record fail with an exception instead of blocking
        /// forever.
        /// </summary>
        [Fact]
        public void ConnectStartsTheOutputToItsClientAndDisconnectStopsIt()
        {
            NetFTSensor sensor = new NetFTSensor(Address);
            sensor.connect(Address);
            UdpClient stream = Sensors.Field<UdpClient>(sensor, "netStream");
            stream.Client.ReceiveTimeout = 1000;
            IPEndPoint from = null;
            Assert.Equal(36, stream.Receive(ref from).Length);
            sensor.disconnect();
            Sensors.AssertOutputStops(stream);
        }

        [Fact]
        public void StreamFTGivesForcesAndTorquesOverTheirCountsAndTheStatus()
        {
            IxleDex sensor = new NetFTSensor(Address);
            sensor.streamFT();
            Sensors.WaitForFrame(sensor, Sensors.FtFrame);
            sensor.stopStreaming();
        }

        [Fact]
        public void StreamGageGivesTheRawCountsAndStreamFTAfterItTheForces()
        {
            IxleDex sensor = new NetFTSensor(Address);
            sensor.streamGage();
            Sensors.WaitForFrame(sensor, Sensors.GageFrame);
            sensor.streamFT();
            Sensors.WaitForFrame(sensor, Sensors.FtFrame);
            sensor.stopStreaming();
        }

        /// <summary>
        /// Closing the writer disposes the MemoryStream under it, which is why CanWrite then reads
        /// false.
        /// </summary>
        [Fact]
        public void StopStreamingStopsTheOutputAndEndsLogging()
        {
            NetFTSensor sensor = new NetFTSensor(Address);
            StreamWriter log = new StreamWriter(new MemoryStream());
            sensor.streamFT();
            sensor.logData(log);
            sensor.stopStreaming();
            Assert.False(log.BaseStream.CanWrite);
            Sensors.AssertOutputStops(Sensors.Field<UdpClient>(sensor, "udpcReadData"));
        }

        [Fact]
        public void BiasZeroesTheForceTorqueOutputAndUnbiasRestoresIt()
        {
            IxleDex sensor = new NetFTSensor(Address);
            sensor.streamFT();
            Sensors.WaitForFrame(sensor, Sensors.FtFrame);
            sensor.bias();
            Sensors.WaitForFrame(sensor, new float[7]);
            sensor.unbias();
            Sensors.WaitForFrame(sensor, Sensors.FtFrame);
            sensor.stopStreaming();
        }

        [Fact]
        public void LogDataWritesALinePerRecord()
        {
            IxleDex sensor = new NetFTSensor(Address);
            MemoryStream file = new MemoryStream();
            sensor.streamFT();
            sensor.logData(new StreamWriter(file) { AutoFlush = true });
            Sensors.WaitFor(() => file.Length > 300);
            sensor.stopLogData();
            sensor.stopStreaming();

            String[][] lines = Encoding.ASCII.GetString(file.ToArray()).Split('\n')
                .Take(3).Select(line => line.Split(", ")).ToArray();
            for (int i = 0; i < lines.Length; i++)
            {
                Assert.Equal("00000000", lines[i][0]);
                Assert.Equal(int.Parse(lines[0][1]) + i, int.Parse(lines[i][1]));
                Assert.Equal(int.Parse(lines[0][2]) + i, int.Parse(lines[i][2]));
                Assert.Equal(new[] { "2", "-0.5", "1.5", "3", "-0.25", "1" }, lines[i][3..9]);
                Assert.Matches(@"^\d\d:\d\d:\d\d\.\d\d\d$", lines[i][9]);
            }
        }

        [Fact]
        public void SetRDTRateWritesTheRateAndRestartsTheStream()
        {
            IxleDex sensor = new NetFTSensor(Address);
            MemoryStream file = new MemoryStream();
            sensor.streamFT();
            sensor.setRDTRate(200);
            Assert.Equal(200u, sensor.getRDTRate());
            sensor.logData(new StreamWriter(file) { AutoFlush = true });
            Sensors.WaitFor(() => file.Length > 0);
            sensor.stopStreaming();
        }
    }

    public class SettingsTests
    {
        private const String Address = "127.0.0.12";

        static SettingsTests()
        {
            Sensors.Start(Address, "Net F/T");
        }

        [Fact]
        public void OpeningReadsTheCountsAndTheSensorType()
        {
            NetFTSensor sensor = new NetFTSensor(Address);
            Assert.Equal(new float[] { 1000000, 1000 }, sensor.getCounts());
            Assert.Equal("Net F/T", Sensors.Field<String>(sensor, "sensorType"));
        }

        [Fact]
        public void SetFilterSelectsAnOptionThatGetFilterReadsBack()
        {
            IxleDex sensor = new NetFTSensor(Address);
            Assert.Equal(new[] { "No filter", "360 Hz", "90 Hz", "5 Hz" }, sensor.getFilterOptions());
            sensor.setFilter(3); // the filter value 12, two digits
            Assert.Equal(3, sensor.getFilter());
            String settings = new HttpClient().GetStringAsync("http://" + Address + "/netftapi2.xml").Result;
            Assert.Contains("<setuserfilter>12</setuserfilter>", settings);
        }

        [Fact]
        public void GetCalGivesTheCalibrationRows()
        {
            IxleDex sensor = new NetFTSensor(Address);
            String[][] rows =
            {
                new[] { "Serial Number", "FT00001" }, new[] { "Calibration", "0" },
                new[] { "Calibration Type", "SI-100-5" }, new[] { "Force Units", "N" },
                new[] { "Torque Units", "Nm" }, new[] { "Counts per Force", "1000000" },
                new[] { "Counts per Torque", "1000" }, new[] { "Calibrated Sensing Range", "100, 100, 200, 5, 5, 2.5" },
                new[] { "DHCP Enabled", "False" }, new[] { "IP Address", Address },
                new[] { "MAC Address", "00:16:BD:00:00:01" }, new[] { "RDT Enabled", "True" },
                new[] { "RDT Rate", "100" }, new[] { "RDT Buffer Size", "1" },
            };
            Assert.Equal(rows, sensor.getCal());
            Assert.Equal("FT00001", sensor.readSerialNumber());
            Assert.Equal(new float[] { 100, 100, 200, 5, 5, 2.5f }, sensor.readMaxRatings());
        }

        [Fact]
        public void IdentityGivesTheTypeThePortAndTheGages()
        {
            IxleDex sensor = new NetFTSensor(Address);
            Assert.Equal("NetFT", sensor.getSensorType());
            Assert.Equal(Address, sensor.getPortName());
            Assert.Equal(6, sensor.getNumGages());
        }
    }

    public class AxiaTests
    {
        private const String Address = "127.0.0.13";

        static AxiaTests()
        {
            Sensors.Start(Address, "Axia");
        }

        /// <summary>
        /// After streaming stops, the driver's telnet client must be disconnected.
        /// </summary>
        [Fact]
        public void StreamGageReadsTheHexGageLinesOverTelnetUntilStopped()
        {
            NetFTSensor sensor = new NetFTSensor(Address);
            sensor.streamGage();
            Sensors.WaitForFrame(sensor, Sensors.GageFrame);
            sensor.stopStreaming();
            Assert.False(Sensors.Field<TcpClient>(sensor, "telnetSocket").Connected);
        }

        [Fact]
        public void GetFilterReadsTheSelectedFilterFromSetIirShift()
        {
            IxleDex sensor = new NetFTSensor(Address);
            sensor.getFilterOptions();
            sensor.setFilter(2);
            Assert.Equal(2, sensor.getFilter());
        }
    }

    public class ErrorPathTests
    {
        private const String Address = "127.0.0.14";

        static ErrorPathTests()
        {
            Sensors.Start(Address, "Net F/T");
        }

        [Fact]
        public void StopLogDataWithNoLogOpenReturnsQuietly()
        {
            new NetFTSensor(Address).stopLogData();
        }

        [Fact]
        public void StreamGageOnANetFTThatDoesNotAnswerThrows()
        {
            SensorStandIn standIn = Sensors.Start("127.0.0.15", "Net F/T");
            IxleDex sensor = new NetFTSensor("127.0.0.15");
            standIn.Stop();
            Assert.Throws<SocketException>(() => sensor.streamGage());
        }

        [Fact]
        public void StopStreamingReturnsWhenTheAxiaHasClosedTheTelnetSession()
        {
            SensorStandIn standIn = Sensors.Start("127.0.0.16", "Axia");
            IxleDex sensor = new NetFTSensor("127.0.0.16");
            sensor.streamGage();
            Sensors.WaitForFrame(sensor, Sensors.GageFrame);
            standIn.Stop();
            Assert.True(Task.Run(sensor.stopStreaming).Wait(3000));
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException for a host name. The console is swapped for the
        /// call to capture the constructor's "Exception: " line, then restored in finally, since
        /// Console.SetOut affects the whole process.
        /// </summary>
        [Fact]
        public void AnAddressThatDoesNotParseIsReportedAndTheConstructorFails()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Throws<FormatException>(() => new NetFTSensor("sensor.local"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.StartsWith("Exception: ", output.ToString());
        }
    }
}
