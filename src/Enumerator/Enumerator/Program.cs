/*
 * Command-line tool that switches the first FTDI device found into program or diag mode, pulses
 * DTR, and in test mode then asks the attached board for its firmware type and version over the
 * device's COM port. Main picks a mode from one argument, opens the device by index 0, sets the
 * bit mode, resets, and reads the COM port name before closing the handle. ReadFromSerialPort then
 * talks to that port by name. Every exit goes through ExitProgram, which waits for a key and ends
 * the process with 0 on success or 1 on any failure.
 */
using System;
using FTD2XX_NET;

namespace LoopBack
{
    class Program
    {
        /// <summary>
        /// None marks an unset or unrecognized choice; the other three come from the /d, /p and /t
        /// switches.
        /// </summary>
        private enum Level
        {
            None,
            Diag,
            Prog,
            Test
        };

        static void Main(string[] args)
        {
            // Any argument count other than exactly one, or an unknown switch, leaves level at
            // None.
            Level level = Level.None;
            if (args.Length == 1)
            {
                switch (args[0])
                {
                    case "/p": level = Level.Prog; break;
                    case "/d": level = Level.Diag; break;
                    case "/t": level = Level.Test; break;
                }
            }
            if (level == Level.None)
            {
                // ExitProgram calls Environment.Exit and never returns, so this and the later
                // failure checks stop Main at this point.
                OutputAcceptedCommandArguments();
                ExitProgram(1);
            }

            FTDI myFtdiDevice = new FTDI();
            uint ftdiDeviceCount = 0;
            FTDI.FT_STATUS ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            if (ftStatus != FTDI.FT_STATUS.FT_OK || ftdiDeviceCount == 0)
            {
                Console.WriteLine("No FTDI device found.");
                ExitProgram(1);
            }

            // Only the first device is opened, even when several are counted.
            ftStatus = myFtdiDevice.OpenByIndex(0);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("FT STATUS failure opening device, value = {0}", ftStatus);
                ExitProgram(1);
            }

            // Test mode has no bit mode of its own: only Prog selects SetProgMode, so Test and
            // Diag both go through SetDiagMode. The && skips the reset if setting the mode failed.
            bool success = level == Level.Prog ? SetProgMode(myFtdiDevice) : SetDiagMode(myFtdiDevice);
            success = success && ResetDevice(myFtdiDevice);
            string comPortName = null;
            if (success && level == Level.Test)
            {
                // The COM port name is read through the FTDI handle, so it has to be fetched
                // before Close below.
                ftStatus = myFtdiDevice.GetCOMPort(out comPortName);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Console.WriteLine("FT STATUS failure getting COM port, value = {0}", ftStatus);
                    success = false;
                }
            }
            // The handle is closed on every path before the serial port is opened by name.
            myFtdiDevice.Close();

            if (success && level == Level.Test)
            {
                success = ReadFromSerialPort(comPortName);
            }
            ExitProgram(success ? 0 : 1);
        }

        /// <summary>
        /// The process exit code is only set after a key is pressed.
        /// </summary>
        private static void ExitProgram(int code = 0)
        {
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
            Environment.Exit(code);
        }

        /// <summary>
        /// Raises DTR, holds it for 100 ms, drops it, and waits another 100 ms. It returns false at
        /// the first call that does not report FT_OK.
        /// </summary>
        private static bool ResetDevice(FTDI myFtdiDevice)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            ftStatus = myFtdiDevice.SetDTR(true);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("FT STATUS failure after setting DTR, value = {0}", ftStatus);
                return false;
            }

            System.Threading.Thread.Sleep(100);

            ftStatus = myFtdiDevice.SetDTR(false);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("FT STATUS failure after re-setting DTR, value = {0}", ftStatus);
                return false;
            }

            System.Threading.Thread.Sleep(100);
            return true;
        }
      
        /// <summary>
        /// Differs from SetProgMode only in the first SetBitMode argument, 0xF0 here against 0xFF
        /// there.
        /// </summary>
        private static bool SetDiagMode(FTDI myFtdiDevice)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            Console.WriteLine("Putting into diag mode");
            ftStatus = myFtdiDevice.SetBitMode(0xF0, 0x20);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("FT STATUS failure after re-setting DTR, value = {0}", ftStatus);
                return false;
            }

            System.Threading.Thread.Sleep(100);
            return true;

        }

        private static bool SetProgMode(FTDI myFtdiDevice)
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            Console.WriteLine("Putting into program mode");
            ftStatus = myFtdiDevice.SetBitMode(0xFF, 0x20);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("FT STATUS failure after re-setting DTR, value = {0}", ftStatus);
                return false;
            }

            System.Threading.Thread.Sleep(100);
            return true;

        }
        
        private static void OutputAcceptedCommandArguments()
        {
            Console.WriteLine("Command parameter(s) not recognized. ");
            Console.WriteLine("Options:");
            Console.WriteLine("/p - program mode");
            Console.WriteLine("/d - diag run mode");
            Console.WriteLine("/t - test mode, diag and read firmware type and version");
        }

        private static bool ReadFromSerialPort(string comPortName)
        {
            try
            { 
                Console.WriteLine("Delaying 7 seconds for PCX processor to get through basic setup.");
                // A fixed 7000 ms wait before the port is opened.
                System.Threading.Thread.Sleep(7000);
                Console.WriteLine("Open serial port.");
                using System.IO.Ports.SerialPort serialPort1 = new System.IO.Ports.SerialPort(comPortName);

                // Set the serial port configurable stuffing.
                serialPort1.BaudRate = 57600;

                // Open!
                serialPort1.Open();

                // Clear the buffers twice.
                serialPort1.WriteTimeout = 1000;
                serialPort1.ReadTimeout = 1000;
                // WriteLine appends this "\r". So WriteLine("\n\n") sends "\n\n\r", and
                // WriteLine("V\n") sends "V\n\r".
                serialPort1.NewLine = "\r";
                serialPort1.DiscardOutBuffer();
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
                serialPort1.DiscardInBuffer();

                // Send V command for firmware type and version.
                Console.WriteLine("Send command, read firmware type and version.");
                serialPort1.WriteTimeout = 100;
                serialPort1.ReadTimeout = 500;
                serialPort1.WriteLine("\n\n");
                // 2000 ms pause between the blank lines and the V command.
                System.Threading.Thread.Sleep(2000);
                serialPort1.WriteLine("V\n");

                int SERIAL_CHUNK_SIZE = 4096;
                byte[] readBuffer = new byte[SERIAL_CHUNK_SIZE];
                int justRead = 0;        // how many came back from one read
                int haveRead = 0;        // how many in total came back

                // Wait Serial response (read timeout set to 500ms above)
                readBuffer[haveRead++] = (byte)serialPort1.ReadByte();

                // Drains whatever is already buffered and stops one byte short of the 4096-byte
                // buffer.
                while (serialPort1.BytesToRead > 0 && haveRead < SERIAL_CHUNK_SIZE - 1)
                {
                    justRead = serialPort1.Read(readBuffer, haveRead, serialPort1.BytesToRead);
                    haveRead += justRead;
                }

                // Waits 300 ms so late bytes of the reply can arrive, then drains again.
                System.Threading.Thread.Sleep(300);

                while (serialPort1.BytesToRead > 0 && haveRead < SERIAL_CHUNK_SIZE - 1)
                {
                    justRead = serialPort1.Read(readBuffer, haveRead, serialPort1.BytesToRead);
                    haveRead += justRead;
                }

                // The whole 4096-byte buffer is decoded. With 12 bytes received, the 4084 trailing
                // zero bytes become '\0' characters, which Trim('\0') strips. All '\r' and '\n'
                // characters are then removed.
                String result = System.Text.Encoding.ASCII.GetString(readBuffer);
                result = result.Trim('\0');
                result = System.Text.RegularExpressions.Regex.Replace(result, @"\r", "");
                result = System.Text.RegularExpressions.Regex.Replace(result, @"\n", "");
                result = result.Trim('\r');
                Console.WriteLine("Result = {0}", result);
                serialPort1.Close();
               
                return true;


            }
            catch (Exception e)
            {
                // Open, write, read and timeout failures all end here and report false.
                Console.WriteLine("Exception {0} occurred during reading serial info", e.Message);
                return false;
            }
        }
    }   

}
