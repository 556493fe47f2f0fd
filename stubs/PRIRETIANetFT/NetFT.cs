// A small working replacement of the sensor maker's NetFT client library, written from its callers
// in src/NetFTSensor.cs. Each read asks the sensor over HTTP (netftcalapi.xml, netftapi2.xml), each
// write goes through setting.cgi, RDT commands go over UDP port 49152 and the read-FT command over
// TCP port 49151, as ../shared/sensor-wire.md sets out.
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml;

namespace PRIRETIANetFT
{
    public class NetFT
    {
        private const int RDT_PORT = 49152;
        private const int TCP_PORT = 49151;
        private static readonly HttpClient http = new HttpClient();
        private TcpClient tcpInterface;

        public NetFT(IPAddress sensorIP)
        {
            SensorIP = sensorIP;
        }

        public IPAddress SensorIP { get; }

        public string readSerialNumber() { return readXmlValue("netftcalapi.xml", "calsn"); }
        public string readCalibrationType() { return readXmlValue("netftcalapi.xml", "caltype"); }
        public string readForceCalUnits() { return readXmlValue("netftcalapi.xml", "calfu"); }
        public string readTorqueCalUnits() { return readXmlValue("netftcalapi.xml", "caltu"); }

        public float readCalCountsPerForce()
        {
            return float.Parse(readXmlValue("netftcalapi.xml", "calcpf"), CultureInfo.InvariantCulture);
        }

        public float readCalCountsPerTorque()
        {
            return float.Parse(readXmlValue("netftcalapi.xml", "calcpt"), CultureInfo.InvariantCulture);
        }

        // The six max ratings, comma-separated on the sensor
        public float[] readMaxRatings()
        {
            String[] values = readXmlValue("netftcalapi.xml", "calmr").Split(',');
            float[] ratings = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
                ratings[i] = float.Parse(values[i], CultureInfo.InvariantCulture);
            return ratings;
        }

        public UInt32 readSamplingRate() { return UInt32.Parse(readXmlValue("netftapi2.xml", "comrdtrate")); }
        public int readPrebuiltLowpassFilterIndex() { return int.Parse(readXmlValue("netftapi2.xml", "setuserfilter")); }
        public string readSelectedCalibration() { return readXmlValue("netftapi2.xml", "setcalsel"); }
        public bool readDHCPEnabled() { return bool.Parse(readXmlValue("netftapi2.xml", "netdhcp")); }
        public string readMAC() { return readXmlValue("netftapi2.xml", "netmac"); }
        public bool readRDTEnabled() { return bool.Parse(readXmlValue("netftapi2.xml", "comrdte")); }
        public UInt32 readBufferedSize() { return UInt32.Parse(readXmlValue("netftapi2.xml", "comrdtbsiz")); }

        public void writeSamplingRate(UInt32 rate) { writeSetting("comrdtrate=" + rate); }
        public void writePrebuiltLowpassFilter(int filter) { writeSetting("setuserfilter=" + filter); }
        public void writeBiasVector(short[] bias) { writeSetting("setbias=" + String.Join(",", bias)); }

        // Starts RDT output from a new client, which then receives the records
        public UdpClient startStreaming()
        {
            UdpClient client = new UdpClient();
            sendRDTCommand(client, 0x0002);
            return client;
        }

        public void stopRDTOutput()
        {
            using (UdpClient client = new UdpClient())
                sendRDTCommand(client, 0x0000);
        }

        public void OpenTCPInterface()
        {
            tcpInterface = new TcpClient();
            tcpInterface.Connect(SensorIP, TCP_PORT);
        }

        // Sends the read force/torque command; the TCP interface must have been opened first
        public void SendTCPReadFTCommand(ushort monitorConditionMask, bool clearLatch, bool bias)
        {
            if (tcpInterface == null)
                throw new InvalidOperationException("The TCP interface is not open.");
            Byte[] command = new Byte[20];
            command[16] = (Byte)(monitorConditionMask >> 8);
            command[17] = (Byte)monitorConditionMask;
            command[19] = (Byte)((bias ? 1 : 0) | (clearLatch ? 2 : 0));
            tcpInterface.GetStream().Write(command, 0, command.Length);
        }

        // RDT request: header 0x1234, the command and a sample count of zero (until stopped)
        private void sendRDTCommand(UdpClient client, ushort command)
        {
            Byte[] request = { 0x12, 0x34, (Byte)(command >> 8), (Byte)command, 0, 0, 0, 0 };
            client.Send(request, request.Length, new IPEndPoint(SensorIP, RDT_PORT));
        }

        private string readXmlValue(string page, string name)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(http.GetStringAsync("http://" + SensorIP + "/" + page).Result);
            return xml.GetElementsByTagName(name)[0].InnerText;
        }

        private void writeSetting(string query)
        {
            http.GetAsync("http://" + SensorIP + "/setting.cgi?" + query).Result.EnsureSuccessStatusCode();
        }
    }
}
