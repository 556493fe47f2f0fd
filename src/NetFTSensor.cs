/*
 * Connects to a six-gage force/torque sensor over Ethernet and keeps its latest gage values,
 * scaling them to force and torque on request. The constructor reads the calibration counts, the
 * sampling rate and the filter index through the NetFT interface, and reads the sensor's settings
 * web page to tell the two sensor types apart. streamFT and streamGage start a background worker
 * that fills `readings`, either from UDP packets or from telnet text lines; readNextFrame polls
 * that shared array. logData makes the worker append each UDP sample to a log, and stopStreaming
 * or stopLogData close it under the same lock that the worker writes under. getFilterOptions must
 * run before setFilter or getFilter, because it fills the filter index table that both of them
 * use.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;

namespace MiteDor
{
    public class NetFTSensor : IxleDex
    {
        /// <summary>
        /// UDP port for the RDT stream; the endpoint built from it is also where the settings page
        /// address comes from.
        /// </summary>
        private const int RDT_PORT = 49152;
        private const int NUM_GAGES = 6;
        private PRIRETIANetFT.NetFT netFt;
        /// <summary>
        /// Replaced by a fresh worker in startUdpWorker when the old one is still busy, so other
        /// members must not keep their own reference to it.
        /// </summary>
        private BackgroundWorker bckgndNetData = new BackgroundWorker();

        /// <summary>
        /// True after streamFT and false after streamGage; it selects whether readNextFrame scales
        /// counts and which stream setRDTRate restarts.
        /// </summary>
        private bool ftData;
        private String[] axisSuffix = { "x", "y", "z" };

        private StreamWriter streamWriter;
        private bool usingTelnet;
        private bool logging;

        /// <summary>
        /// Written by the worker thread and read by readNextFrame without a lock; the telnet path
        /// swaps in a whole new array rather than writing in place.
        /// </summary>
        private int[] readings;
        private UInt32 status;
        private UInt32 RDTCounter;
        private IPEndPoint ipeNetFT;
        private TcpClient telnetSocket;
        private String sensorType;
        /// <summary>
        /// Both count factors start at 1 and are replaced in the constructor by the sensor's
        /// calibration values.
        /// </summary>
        private float m_CountsForce = 1;
        private float m_CountsTorque = 1;

        private UdpClient udpcReadData;
        private UdpClient netStream;

        /// <summary>
        /// Count of packets received since the last stream start, kept next to the sensor's own
        /// counter in the log.
        /// </summary>
        private int rdtSequence;
        /// <summary>
        /// Filter indexes as text, in the order of the names that getFilterOptions returns; null
        /// until that method has run.
        /// </summary>
        private String[] filterIndexes;

        private UInt32 rdtRate;
        private int filter;
        /// <summary>
        /// Guards the log writer and the telnet read against stopStreaming and stopLogData.
        /// </summary>
        private object threadLock = new object();

        public NetFTSensor(String hostname) : base()
        {
            // initialize data containers
            readings = new int[NUM_GAGES];
            udpcReadData = new UdpClient();

            // get ip address out of hostname
            String ip = hostname.Split()[0];
            try
            {
                // set read timeout
                udpcReadData.Client.ReceiveTimeout = 100;
                ipeNetFT = new IPEndPoint(
                    IPAddress.Parse(ip), RDT_PORT);

                // create interface to the sensor
                netFt = new PRIRETIANetFT.NetFT(IPAddress.Parse(ip));
                
                
            }
            catch (Exception ex)
            {
                // A bad address is reported here and the construction fails with it.
                Console.WriteLine("Exception: " + ex.Message);
                throw;
            }

            // initialize background worker
			bckgndNetData.WorkerSupportsCancellation = true;
			bckgndNetData.WorkerReportsProgress = true;
            bckgndNetData.DoWork += bckgndNetData_DoWork;
            
            // These calls run only after the address parsed, so a bad address never reaches the
            // sensor.
            m_CountsForce = netFt.readCalCountsPerForce();
            m_CountsTorque = netFt.readCalCountsPerTorque();
            // initialize settings
            rdtRate = netFt.readSamplingRate();
            filter = netFt.readPrebuiltLowpassFilterIndex();
           
            logging = false;

            // The settings page decides sensorType; if it holds neither text, sensorType stays
            // null.
            String url = "http://" + ipeNetFT.Address +
                "/setting.htm";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            CredentialCache creds = new CredentialCache();
            creds.Add(new Uri(url), "basic", new NetworkCredential("<user>", "<password>"));
            req.Credentials = creds;
            req.AllowAutoRedirect = false;
            req.Timeout = 10000;
            req.KeepAlive = false;

            // Any status other than 200 that reaches the check below ends construction with an
            // exception.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            if (HttpStatusCode.OK != resp.StatusCode) // HTTP = 200
                throw new Exception("Bad response to requesting " + url + ": " + resp.StatusCode.ToString());

            // Get the response
            StreamReader respReader = new StreamReader(resp.GetResponseStream(), Encoding.ASCII);
            String pageData = respReader.ReadToEnd();
            respReader.Close();
            resp.Close();
            // "Net F/T" is checked first, so a page holding both texts counts as "Net F/T".
            if (pageData.Contains("Net F/T"))
            {
                this.sensorType = "Net F/T";
            }
            else if (pageData.Contains("Axia"))
            {
                this.sensorType = "Axia";
            }
        }

        public void connect(String hostname)
        {
                // Keeps the UDP client that startStreaming returns.
                netStream = netFt.startStreaming();
        }

        public void disconnect()
        {
            netFt.stopRDTOutput();
        }

        public void bias()
        {
            // Sends a read command with the bias flag set; if the TCP interface fails, it is
            // reopened and the command is tried once more, and a second failure is only written to
            // the console.
            try
            {
                netFt.SendTCPReadFTCommand(0, false, true);
            }
            catch (Exception)
            {
                netFt.OpenTCPInterface();
                try
                {
                    netFt.SendTCPReadFTCommand(0, false, true);
                }
                catch (Exception)
                {
                    Console.WriteLine("Connection is not being made. Restart");
                }
            }
        }

        public void unbias()
        {
            // Writes six zero values as the bias vector.
            short[] bias = new short[6];
            netFt.writeBiasVector(bias);
        }
        
        // This function reads the latest frame data from the sensor
        public float[] readNextFrame()
        {
            // Six gage slots plus one status slot. Status is stored as a float, which holds
            // integers exactly only up to 16777216, so larger status words can be rounded.
            float[] nextFrame = new float[NUM_GAGES + 1];

            // get current raw counts
            for (int i = 0; i < NUM_GAGES; i++)
            {
                nextFrame[i] = readings[i];
                // Gage counts are scaled only for a force/torque stream: the first three by counts
                // per force, the last three by counts per torque. For example, 2000000 counts with
                // 1000000 counts per force gives 2.0.
                if (ftData)
                {
                    if (i < 3)
                        nextFrame[i] /= m_CountsForce;
                    else
                        nextFrame[i] /= m_CountsTorque;
                }
            }
            // add in status
            nextFrame[NUM_GAGES] = status;
            
            return nextFrame;
        }

        // This function reads the serial number
        public string readSerialNumber()
        {
            return netFt.readSerialNumber();
        }

        // This function reads the 6 max ratings
        public float[] readMaxRatings()
        {
            return netFt.readMaxRatings();
        }

        // This function streams force & torque data over Ethernet Using UDP
        public void streamFT()
        {
            // Clearing usingTelnet first makes stopStreaming take the UDP branch, which stops RDT
            // output and cancels any running worker.
            usingTelnet = false;
            stopStreaming();

            Byte[] command = new Byte[8];
            // Eight-byte request: the integer fills the first four bytes in the machine's byte
            // order, and the last four bytes stay zero.
            BitConverter.GetBytes(0x02003412).CopyTo(command, 0);

            udpcReadData.Send(command, command.Length, ipeNetFT);

            // The local sequence starts again from zero for each new stream.
            rdtSequence = 0;

            startUdpWorker();

            ftData = true;
        }
		
        // Streams gage counts over UDP or telnet
        public void streamGage()
        {
            // Throws a NullReferenceException when construction found neither sensor type on the
            // settings page.
            if (sensorType.Equals("Net F/T"))
            {
                usingTelnet = false;
                stopStreaming();
                
                // RDT request header 0x1234 followed by command 0x0102, gage output, with a sample
                // count of zero, which requests continuous output.
                Byte[] command = new Byte[] { 0x12, 0x34, 1, 2, 
                                                 0, 0, 0, 0 };
                udpcReadData.Send(command, command.Length, ipeNetFT);
                // Waits for one reply packet, up to the 100 ms timeout, before the worker starts;
                // a missing reply throws a SocketException out of this method. The endpoint is
                // overwritten with the sender's address.
                udpcReadData.Receive(ref ipeNetFT);

                rdtSequence = 0;

                startUdpWorker();

                ftData = false;
            }
            else
            {
                // Other sensor types stream gage values as text lines over a telnet session on
                // port 23.
                usingTelnet = true;
                telnetSocket = new TcpClient();
                telnetSocket.Connect(ipeNetFT.Address, 23);

                //Read login line
                String initialResponse = Read(100);
                // Read collects whatever arrives within 100 ms; a prompt is accepted when the
                // trimmed text ends in a colon.
                if (!initialResponse.TrimEnd().EndsWith(":"))
                    throw new Exception("Failed to connect : no login prompt");

                //Write login
                WriteLine("<user>");

                //Read response
                initialResponse += Read(100);
                // The check runs on the text gathered so far, so the new reply itself must end the
                // text with a colon.
                if (!initialResponse.TrimEnd().EndsWith(":"))
                    throw new Exception("Failed to connect : no password prompt");

                //Write password
                WriteLine("<password>");

                // Whatever the sensor sends after the password is read and discarded.
                Read(100);

                WriteLine("c 01234567");
                // The first five lines after the command are dropped, so the worker sees only data
                // lines.
                for (int i = 0; i < 5; i++)
                    ReadLine();

                // Unlike the UDP path, a worker that is still busy is kept rather than replaced.
                if (!bckgndNetData.IsBusy)
                    bckgndNetData.RunWorkerAsync();
                ftData = false;
            }
        }

        // Starts the worker of a stream on the UDP path. A cancelled worker stays busy for a moment
        // and ends its loop at once, so a worker still busy from the previous stream is replaced by
        // a new one rather than reused.
        private void startUdpWorker()
        {
            if (bckgndNetData.IsBusy)
            {
                // The new worker uses the same handler, which checks the cancellation flag of its
                // own sender, so the old worker still ends on its own pending cancel.
                bckgndNetData = new BackgroundWorker();
                bckgndNetData.WorkerSupportsCancellation = true;
                bckgndNetData.WorkerReportsProgress = true;
                bckgndNetData.DoWork += bckgndNetData_DoWork;
            }
            bckgndNetData.RunWorkerAsync();
        }

        // write data over telnet
        public void WriteLine(string cmd)
        {
            // Telnet lines end in carriage return and line feed.
            Write(cmd + "\r\n");
        }

        // write data over telnet
        public void Write(string cmd)
        {
            // Writing to a socket that is not connected does nothing and raises no error.
            if (!telnetSocket.Connected) return;
            // The pattern is a NUL character followed by the text xFF, not the byte 0xFF, so no
            // telnet data escaping happens on this path.
            byte[] buf = System.Text.ASCIIEncoding.ASCII.GetBytes(cmd.Replace("\0xFF", "\0xFF\0xFF"));
            telnetSocket.GetStream().Write(buf, 0, buf.Length);
        }

        // read data over telnet
        public string Read(int TimeOutMs)
        {
            // Returns null when not connected; otherwise it polls for the full timeout even after
            // data arrives, and returns everything gathered.
            if (!telnetSocket.Connected) return null;
            StringBuilder sb = new StringBuilder();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Each pass drains only the bytes already available, so the loop spins until the time
            // is up.
            do
            {
                ParseTelnet(sb);
            } while (sw.ElapsedMilliseconds < TimeOutMs);
            sw.Reset();
            return sb.ToString();
        }

        // read data over telnet
        public string ReadLine()
        {
            // Builds the line one byte at a time, with each byte taken as a char, and the line
            // keeps its trailing newline.
            if (!telnetSocket.Connected) return null;
            StringBuilder sb = new StringBuilder();
            do
            {
                // Blocks until a newline arrives; ReadByte returns -1 once the sensor has closed
                // the connection, which gives null as for a socket no longer connected.
                int input = telnetSocket.GetStream().ReadByte();
                if (input == -1)
                    return null;
                sb.Append((char)input);
            } while (!sb.ToString().EndsWith("\n"));
            return sb.ToString();
        }

        // read data over telnet
        void ParseTelnet(StringBuilder sb)
        {
            // Reads only bytes already waiting, so it never blocks. Plain bytes go to the builder,
            // and telnet commands, which start with 255, are handled in place.
            while (telnetSocket.Available > 0)
            {
                int input = telnetSocket.GetStream().ReadByte();
                if (input == -1)
                    break;
                switch (input)
                {
                    // A command byte is followed by a verb byte, read here even if it has not
                    // arrived yet.
                    case 255:
                        {
                            // interpret as command
                            int inputverb = telnetSocket.GetStream().ReadByte();
                            if (inputverb == -1) break;
                            switch (inputverb)
                            {
                                // These four verbs carry an option byte, and each one gets a
                                // three-byte reply of 255, a verb and the same option.
                                case 251:
                                case 252:
                                case 253:
                                case 254:
                                    {
                                        int inputoption = telnetSocket.GetStream().ReadByte();
                                        if (inputoption == -1) break;
                                        // The reply is written straight to the stream, skipping
                                        // the Write method and its connection check.
                                        telnetSocket.GetStream().WriteByte(255);
                                        // Option 3 gets WILL in answer to DO and DO otherwise;
                                        // every other option gets WONT in answer to DO and DONT
                                        // otherwise.
                                        if (inputoption == 3)
                                        {
                                            telnetSocket.GetStream().WriteByte(
                                                (byte)((inputverb == 253) ? 251 : 253));
                                        }
                                        else
                                        {
                                            telnetSocket.GetStream().WriteByte(
                                                (byte)((inputverb == 253) ? 252 : 254));
                                        }
                                        telnetSocket.GetStream().WriteByte((byte)inputoption);
                                    }
                                    break;
                                // A doubled 255 is an escaped data byte
                                case 255:
                                    {
                                        sb.Append((char)inputverb);
                                    }
                                    break;
                                default:
                                    // Any other verb is dropped, along with its 255 prefix, and no
                                    // further bytes are read for it.
                                    break;
                            }
                        }
                        break;
                    default:
                        sb.Append((char)input);
                        break;
                }
            }
        }
		
        public void stopStreaming()
        {
            lock (threadLock)
            {
                // The body runs under threadLock, so it waits while the worker is writing a log
                // line or reading a telnet line.
                if (this.usingTelnet)
                {
                    this.bckgndNetData.CancelAsync();
                    Write("\r\n");
                    // Wait a short period so that acquisitions can stop.  
                    System.Threading.Thread.Sleep(50);
                    // The log is not closed on the telnet branch; it is closed only on the UDP
                    // branch or by stopLogData.
                    telnetSocket.Close();                   
                }
                else
                {
                    // RDT output is stopped before the worker is cancelled, and an open log is
                    // closed in the same locked step.
                    netFt.stopRDTOutput();
                    this.bckgndNetData.CancelAsync();
                    if (logging)
                    {
                        logging = false;
                        streamWriter.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loops until its own worker is cancelled. The UDP branch only reads when data is waiting,
        /// and the telnet branch blocks on ReadLine. A SocketException skips one pass, and any
        /// other exception ends the loop.
        /// </summary>
        private void bckgndNetData_DoWork(object sender,
            DoWorkEventArgs e)
        {
            // get the BackgroundWorker that raised this event
            BackgroundWorker worker = sender as BackgroundWorker;
 

            // aquire data until cancellation is pending
            while (!worker.CancellationPending)
            {
                try
                {
                    // usingTelnet is read again on every pass, so the branch follows the most
                    // recent stream start.
                    if (!this.usingTelnet)
                    {
                        // if there is data, read it
                        if (udpcReadData.Available > 0)
                        {
                            // Packet layout as read here: bytes 0 to 3 hold the sensor's counter,
                            // bytes 8 to 11 the status, and bytes 12 to 35 six big-endian 32-bit
                            // gage counts. Bytes 4 to 7 are not read, and a packet shorter than 36
                            // bytes throws outside the SocketException handler.
                            Byte[] receiveBytes = 
                                udpcReadData.Receive(ref ipeNetFT);

                            // increment our local count
                            this.rdtSequence++;

                            // read counts
                            for (int i = 0; i < NUM_GAGES; i++)
                            {
                                // Each count is written straight into the shared array, so a
                                // reader can see a frame that is partly from the last packet and
                                // partly from the new one.
                                this.readings[i] =
                                    BitConverter.ToInt32(networkToHostOrderSubArray(
                                        receiveBytes, 12 + (i * sizeof(Int32)),
                                        sizeof(Int32)), 0);
                            }

                            // read the status
                            this.status = 
                                BitConverter.ToUInt32(networkToHostOrderSubArray(
                                    receiveBytes, 8, sizeof(UInt32)), 0);

                            // read RDT tag
                            this.RDTCounter = 
                                BitConverter.ToUInt32(networkToHostOrderSubArray(
                                    receiveBytes, 0, sizeof(UInt32)), 0);

                            // log data if still logging
                            if (logging)
                            {
                                // timestamp
                                DateTime tPC = DateTime.Now;
                                // The time of day is taken from the PC clock at receipt, with
                                // millisecond digits.
                                string format = "HH:mm:ss.fff";

                                // write out received data to the proper log
                                String line = "";

                                // status
                                line += this.status.ToString("X8") + ", ";

                                // sequence
                                line += this.rdtSequence + ", ";

                                // count
                                line += this.RDTCounter + ", ";

                                // counts
                                for (int i = 0; i < NUM_GAGES; i++)
                                {
                                    if (i < 3)
                                        line += (this.readings[i] / m_CountsForce) + ", ";
                                    else
                                        line += (this.readings[i] / m_CountsTorque) + ", ";
                                }
                                // Every field, the timestamp included, ends in ", ", so each log
                                // line ends in a trailing comma and space. A status of 1 is
                                // written as "00000001".
                                line += tPC.ToString(format) + ", ";
                                // The write holds the lock that the log is closed under, so the
                                // log is not closed partway through a line.
                                lock (this.threadLock)
                                {
                                    if (logging)
                                        this.streamWriter.WriteLine(line);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The whole read and parse runs under the lock, so stopStreaming cannot
                        // close the socket halfway through a line.
                        lock (this.threadLock)
                        {
                            // otherwise (read from telnet)
                            String line = ReadLine();
                            if (line == null)
                                break;

                            // Leading prompt characters are removed before the line is split on
                            // spaces and line breaks.
                            line = line.TrimStart('>');
                            String[] nums = line.Split(new[] { ' ', '\r', '\n' },
                                StringSplitOptions.RemoveEmptyEntries);
                            // The telnet line holds six hex gage values followed by two status
                            // fields, so the array is sized for the six gages; a line with fewer
                            // than eight fields throws.
                            int[] results = new int[nums.Length - 2];

                            //Remove status bytes
                            for (int i = 0; i < NUM_GAGES; i++)
                            {
                                // Each field is read as hex; text that is not hex throws a
                                // FormatException, which ends the worker.
                                int value = Convert.ToInt32(nums[i], 16);

                                // Values are signed 24-bit numbers: "800000" is 8388608, above
                                // 8388607, and becomes 8388608 - 16777216 = -8388608, while
                                // "7FFFFF" stays 8388607.
                                if (value > 8388607)
                                    value -= 16777216;

                                results[i] = value;
                            }

                            // The reference swap makes a new frame visible all at once to
                            // readNextFrame.
                            readings = results;
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        // Helper function for reading RDT
        private static Byte[] networkToHostOrderSubArray(
            Byte[] abSource, int iStart, int iSize)
        {
            // Copies iSize bytes from iStart and reverses them on little-endian machines, so
            // BitConverter reads them as big-endian. For example, 00 00 01 00 reads as 256.
            Byte[] abResult = new Byte[iSize];
            for (int i = 0; i < iSize; i++)
            {
                abResult[i] = abSource[i + iStart];
            }
            if (BitConverter.IsLittleEndian)
                Array.Reverse(abResult);
            return abResult;
        }

        public string getSensorType()
        {
            // Returns a fixed name, whatever sensorType the settings page gave.
            return "NetFT";
        }

        public string getPortName()
        {
            // The address comes from the NetFT interface, not from a serial port.
            return netFt.SensorIP.ToString();
        }

        public int getNumGages()
        {
            return(NUM_GAGES);
        }

        // start logging data to the given file stream
        public void logData(StreamWriter sw)
        {
            // Only the UDP branch of the worker writes to this writer; the telnet branch never
            // logs.
            logging = true;
            this.streamWriter = sw;
        }

        public void stopLogData()
        {
            lock (threadLock)
            {
                try
                {
                    // Clearing the flag first means the worker's check, made under the same lock,
                    // skips the writer after it is closed.
                    logging = false;
                    this.streamWriter.Close();
                }
                catch (NullReferenceException)
                {
                    // With no writer ever given, the flag is still cleared and the method returns
                    // quietly.
                    return;
                }
            }
        }
        
        // Stops streaming while the rate is changed and restarts it afterwards
        public void setRDTRate(int rate)
        {
            // Uses the worker's busy state, not ftData, to decide whether a stream must be stopped
            // and then restarted.
            bool wasBusy = false;
            if (this.bckgndNetData.IsBusy)
            {
                wasBusy = true;
                this.stopStreaming();
            }

            // A negative rate wraps, for example -1 becomes 4294967295.
            UInt32 rateUInt = (UInt32)rate;
            netFt.writeSamplingRate(rateUInt);
            rdtRate = rateUInt;

            // The stream restarts in the same mode, and stopStreaming has already closed any UDP
            // log, so logging must be started again.
            if (wasBusy)
            {
                if (this.ftData)
                    this.streamFT();
                else
                    this.streamGage();
            }
        }

        public String[] getFilterOptions()
        {
            // build up url
            // send request to settings html page
            String url = "http://" + ipeNetFT.Address +
                "/setting.htm";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            CredentialCache creds = new CredentialCache();
            creds.Add(new Uri(url), "basic", new NetworkCredential("<user>", "<password>"));
            req.Credentials = creds;
            req.AllowAutoRedirect = false;
            req.Timeout = 10000;
            req.KeepAlive = false;

            // The same authenticated settings page the constructor read is fetched again.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            if (HttpStatusCode.OK != resp.StatusCode) // HTTP = 200
                throw new Exception("Bad response to requesting " + url + ": " + resp.StatusCode.ToString());

            // Get the response
            StreamReader respReader = new StreamReader(resp.GetResponseStream(), Encoding.ASCII);
            String pageData = respReader.ReadToEnd();
            respReader.Close();
            resp.Close();

            // Get list box
            Regex dropListRegex = new Regex(
                @"<\s*select[^>]*name\s*=\s*""setuserfilter""[^>]*>((?:\s*<option[^>]*>[^<]*</option\s*>\s*)*)</select[^>]*>"
               );
            // Finds the select element named setuserfilter and keeps it whole, options included;
            // without it a FormatException is thrown.
            Match dropListMatch = dropListRegex.Match(pageData);

            if (!dropListMatch.Success)
                throw new FormatException("No match for listbox.");

            // And then get rows
            Regex optionListRegex = new Regex(
                @"<\s*option[^>]*>([^<]*)</option\s*>"
                 );
            // Option tags are matched only inside the matched select element, with group 1 holding
            // each option's visible name.
            Match optionMatch = optionListRegex.Match(dropListMatch.Value);

            // count the number of matches so that we can create the proper array
            Match optionMatch2 = optionMatch;
            // Counts the matches first so that both arrays get their exact size, then walks the
            // matches again from the first.
            int count = 0;
            while (optionMatch2.Success)
            {
                count++;
                optionMatch2 = optionMatch2.NextMatch();
            }

            // fill in the array with the filter names and indexes
            String[] output = new String[count];
            // Replaces any earlier table, so the positions used by setFilter and getFilter always
            // follow the last call.
            filterIndexes = new String[count];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = optionMatch.Groups[1].Value;
                // Takes two characters from position 15 of the whole tag and drops quotes. For
                // <option value="3">, position 15 gives `3"`, which becomes "3"; for value="12" it
                // gives "12". A tag written in any other form gives other text.
                String index = optionMatch.Groups[0].Value.Substring(15, 2);
                index = index.Replace("\"", "");
                filterIndexes[i] = index;
                optionMatch = optionMatch.NextMatch();
            }

            return output;
        }
        
        public void setFilter(int index)
        {
            // index is a position in the list from getFilterOptions; the stored text must parse as
            // an integer, and an index outside the list throws.
            netFt.writePrebuiltLowpassFilter(int.Parse(filterIndexes[index]));
        }

        public String[][] getCal()
        {
            // Each pair holds a display label and its current value read from the sensor, fourteen
            // pairs in all.
            String[] v1 = { "Serial Number", netFt.readSerialNumber()};
            string[] v2 = { "Calibration", netFt.readSelectedCalibration()};
            string[] v3 = { "Calibration Type", netFt.readCalibrationType() };
            string[] v4 = { "Force Units", netFt.readForceCalUnits() };
            string[] v5 = { "Torque Units", netFt.readTorqueCalUnits() };
            string[] v6 = { "Counts per Force", netFt.readCalCountsPerForce().ToString() };
            string[] v7 = { "Counts per Torque", netFt.readCalCountsPerTorque().ToString() };


            // The ratings are joined with ", " and no trailing separator, for example "100, 100,
            // 200, 5, 5, 5".
            float[] maxRatings = netFt.readMaxRatings();
            string tempMaxRatings = "";
            for (int i = 0; i < maxRatings.Length; i++)
            {
                tempMaxRatings += maxRatings[i];
                if (i < maxRatings.Length-1)
                    tempMaxRatings += ", ";
            }
            string[] v8 = { "Calibrated Sensing Range", tempMaxRatings};
            string[] v9 = { "DHCP Enabled", netFt.readDHCPEnabled().ToString()};
            string[] v10 = { "IP Address", netFt.SensorIP.ToString()};
            string[] v11 = { "MAC Address", netFt.readMAC()};
            string[] v12 = { "RDT Enabled", netFt.readRDTEnabled().ToString() };
            string[] v13 = { "RDT Rate", netFt.readSamplingRate().ToString() };
            string[] v14 = { "RDT Buffer Size", netFt.readBufferedSize().ToString() };

            return new string[][] {v1, v2, v3, v4, v5, v6, v7, v8, v9, v10, v11, v12, v13, v14 };
        }

        public float[] getCounts()
        {
            // Returns the force factor first, then the torque factor, both as read at
            // construction.
            return new float[] { m_CountsForce, m_CountsTorque };
        }

        public UInt32 getRDTRate()
        {
            // Reads the rate from the sensor each time and updates the cached value.
            rdtRate = netFt.readSamplingRate();
            return rdtRate;
        }
        
        public int getFilter()
        {
            // Loads the sensor's XML settings with DTD processing ignored, then reads the selected
            // filter value.
            XmlDocument xml = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            using (XmlReader reader = XmlReader.Create("http://" + ipeNetFT.Address + "/netftapi2.xml", settings))
                xml.Load(reader);
            XmlNodeList selected;
            // Axia sensors report the filter under setiirshift, other sensors under setuserfilter.
            if(this.sensorType == "Axia")
                selected = xml.GetElementsByTagName("setiirshift");
            else
                selected = xml.GetElementsByTagName("setuserfilter");
            // Throws if the tag is absent.
            String index = selected[0].InnerText;
            // Turns the sensor's index text into a list position; it throws when getFilterOptions
            // has not run, and if nothing matches, the earlier filter value is kept.
            for (int i = 0; i < filterIndexes.Length; i++)
            {
                if (filterIndexes[i] == index)
                    this.filter = i;
            }
            // After construction and before any match, this value is the index read from the
            // sensor, not a list position.
            return this.filter;
        }
    }
}
