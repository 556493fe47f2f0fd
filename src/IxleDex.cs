/*
 * Declares the operations a six-axis force/torque sensor driver offers: connecting, biasing,
 * streaming force/torque or raw gage frames, logging frames to a writer, and reading or changing
 * calibration, identity, RDT rate and filter settings.
 */
using System;
using System.IO;

namespace MiteDor
{
    // The sensor operations of a six-axis force/torque sensor, as NetFTSensor provides them
    public interface IxleDex
    {
        void connect(String hostname);
        void disconnect();
        void bias();
        void unbias();
        float[] readNextFrame();
        string readSerialNumber();
        float[] readMaxRatings();
        void streamFT();
        void streamGage();
        void stopStreaming();
        string getSensorType();
        string getPortName();
        int getNumGages();
        void logData(StreamWriter sw);
        void stopLogData();
        void setRDTRate(int rate);
        String[] getFilterOptions();
        void setFilter(int index);
        String[][] getCal();
        float[] getCounts();
        UInt32 getRDTRate();
        int getFilter();
    }
}
