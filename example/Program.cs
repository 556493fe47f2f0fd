// An example of the driver: prints the sensor's calibration, then a second of force/torque frames.
// Run it with the sensor's address, for example against the stand-in sensor of stubs/SensorStandIn.
using System;
using System.Threading;
using MiteDor;

namespace Example
{
    public static class Program
    {
        public static void Main(String[] args)
        {
            IxleDex sensor = new NetFTSensor(args[0]);
            foreach (String[] row in sensor.getCal())
                Console.WriteLine(row[0] + ": " + row[1]);

            sensor.streamFT();
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(200);
                // Fx Fy Fz Tx Ty Tz status
                Console.WriteLine(String.Join(" ", sensor.readNextFrame()));
            }
            sensor.stopStreaming();
        }
    }
}
