// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET) and its USB adapter: not the real driver.
// One adapter, attached while its virtual COM port (FTDI_COMPORT, default /dev/ttyUSB0) exists.
// What the chip would do is written as one line to standard error.
using System;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        private bool isOpen;

        private static string ComPort
        {
            get { return Environment.GetEnvironmentVariable("FTDI_COMPORT") ?? "/dev/ttyUSB0"; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = File.Exists(ComPort) ? 1u : 0u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            uint devcount = 0;
            GetNumberOfDevices(ref devcount);
            if (index >= devcount)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            isOpen = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            isOpen = false;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string comPortName)
        {
            comPortName = isOpen ? ComPort : "";
            return Report(null);
        }

        public FT_STATUS SetBitMode(byte mask, byte bitMode)
        {
            return Report(string.Format("SetBitMode mask=0x{0:X2} mode=0x{1:X2}", mask, bitMode));
        }

        public FT_STATUS SetDTR(bool enable)
        {
            return Report(enable ? "DTR on" : "DTR off");
        }

        private FT_STATUS Report(string line)
        {
            if (!isOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            if (line != null)
            {
                Console.Error.WriteLine(line);
            }
            return FT_STATUS.FT_OK;
        }
    }
}
