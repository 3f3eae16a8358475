using System;
using System.IO.Ports;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Set_7300Clock
{
    class Icom7300
    {
        String port;
        int baudRate;
        SerialPort serialPort;

        public Icom7300(String port, int baudRate)
        {
            this.port = port;
            this.baudRate = baudRate;
            this.serialPort = null;
        }

        /// <summary>
        /// Opens the serial port.
        /// </summary>
        /// <exception cref="System.UnauthorizedAccessException">
        /// Access is denied to the port.
        /// -or-
        /// The current process, or another process on the system, is already using the specified COM port.
        /// -or-
        /// The port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this SerialPort object were invalid.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// The value of a property is not valid such as <see cref="P:System.IO.Ports.SerialPort.Parity" />, <see cref="P:System.IO.Ports.SerialPort.DataBits" />, <see cref="P:System.IO.Ports.SerialPort.Handshake" />, or <see cref="P:System.IO.Ports.SerialPort.StopBits" />
        /// -or-
        /// The specified port on the current instance of the <see cref="T:System.IO.Ports.SerialPort" /> is invalid.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// The port is in an invalid state. -or-  An attempt to set the state of the underlying port failed. For example, the parameters passed from this SerialPort object were invalid.
        /// </exception>
        public void open()
        {
            serialPort = new SerialPort(this.port, this.baudRate, Parity.None, 8, StopBits.One);
            serialPort.Open();
            // These timeouts make ReadByte and Write throw instead of blocking forever; Main
            // catches the exception.
            serialPort.ReadTimeout = 500;
            serialPort.WriteTimeout = 500;
        }

        public void close()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort.Dispose();
            }
            // Cleared so later set calls return false, and close can be called again.
            serialPort = null;
        }

        /// <summary>
        /// Sets the radio time.
        /// </summary>
        /// <param name="hour">The hour.</param>
        /// <param name="minute">The minute.</param>
        /// <returns>true if the radio returns an 'OK' response.</returns>
        public bool setTime(byte hour, byte minute)
        {
            // Returns false instead of throwing when open has not succeeded.
            if (serialPort == null || !(serialPort.IsOpen))
            {
                return false;
            }

            // Frame layout: 0xfe 0xfe preamble, destination 0x94, source 0xe0, command 0x1a 0x05
            // with setting 0x00 0x95, then BCD hour and minute, then the 0xfd terminator.
            byte[] data = { 0xfe, 0xfe, 0x94, 0xe0, 0x1a, 0x05, 0x00, 0x95,
                convertByteToBCD(hour),
                convertByteToBCD(minute),
                0xfd };
            serialPort.Write(data, 0, data.Length);

            return checkResponse();
        }

        /// <summary>
        /// Sets the radio date.
        /// </summary>
        /// <param name="month">The month.</param>
        /// <param name="day">The day.</param>
        /// <param name="year">The year.</param>
        /// <returns>true if the radio returns an 'OK' response.</returns>
        public bool setDate(byte month, byte day, byte year)
        {
            if (serialPort == null || !(serialPort.IsOpen))
            {
                return false;
            }

            // 0x20 followed by the BCD year gives four BCD digits, so year must be counted from
            // 2000 and stay below 100.
            byte[] data = { 0xfe, 0xfe, 0x94, 0xe0, 0x1a, 0x05, 0x00, 0x94,
                0x20, convertByteToBCD(year),
                convertByteToBCD(month),
                convertByteToBCD(day),
                0xfd };
            serialPort.Write(data, 0, data.Length);

            return checkResponse();
        }

        /// <summary>
        /// Fills and returns a buffer based on the responses from the radio.
        /// </summary>
        private Byte[] fillBuffer()
        {
            List<Byte> buffer = new List<Byte>();

            // Reads one frame up to and including the 0xfd terminator, blocking up to ReadTimeout
            // per byte.
            Byte value = (Byte)serialPort.ReadByte();
            while(value != 0xfd)
            {
                buffer.Add(value);
                value = (Byte)serialPort.ReadByte();
            }
            buffer.Add(value);
            
            return buffer.ToArray();
        }

        /// <summary>
        /// Validates the information returned from by the radio to verify the last command sent to the
        /// radio was properly recieved and processed.
        /// </summary>
        private bool checkResponse()
        {
            if (serialPort == null || !(serialPort.IsOpen))
            {
                return false;
            }
            
            Byte[] buffer = fillBuffer();
            // Guards the reads of bytes 2 to 4 in the first frame.
            if (buffer.Length < 6)
            {
                return false;
            }

            // The radio echoes each sent frame back, with the radio address 0x94 as destination
            // and 0xe0 as source. Its reply swaps the two, so frames are skipped until one
            // addressed to 0xe0 from 0x94 arrives. If none arrives, ReadByte throws
            // TimeoutException after the 500 ms ReadTimeout.
            while(buffer[2] != 0xe0 || buffer[3] != 0x94)
            {
                buffer = fillBuffer();      // need to filter out the echo back of what was sent
            }
            // Byte 4 of the reply must be 0xfb to count as success; any other value counts as
            // failure.
            return (buffer[4] == 0xfb);
        }

        /// <summary>
        /// Converts the integer value to a binary coded decimal.
        /// </summary>
        /// <param name="value">The decimal value to convert to BCD (must be less then 100)</param>
        /// <returns>Byte represenation of BCD value</returns>
        private Byte convertByteToBCD(Byte value)
        {
            // Packs two decimal digits into one byte, tens in the high nibble: 47 becomes 4*16+7 =
            // 0x47. Values of 100 or more give a high nibble above 9.
            return (Byte)( (value / 10) * 16 + (value % 10) );
        }

        /// <summary>
        /// Demonstration command line app to set the clock.
        /// </summary>
        /// <param name="args">The arguments.</param>
        static void Main(string[] args)
        {
            String comPort = "";
            String baudRate = "115200";
            Icom7300 IC7300;
            bool setUTC = false;

            foreach (String arg in args)
            {
                // An argument naming an existing port wins over the digits check; a repeated
                // argument overwrites the earlier value.
                if (validateComPort(arg))
                {
                    comPort = arg;
                } else if (Regex.IsMatch(arg, @"^\d+$"))
                {
                    baudRate = arg;
                }
                else if (arg.Equals("-u"))
                {
                    setUTC = true;
                }
                else
                {
                    Console.WriteLine("usage: Set-7300Clock comport <baudrate> <-u>");
                    return;
                }
            }
            if (comPort.Equals(""))
            {
                Console.WriteLine("usage: Set-7300Clock comport <baudrate> <-u>");
                return;
            }

            IC7300 = new Icom7300(comPort, Int32.Parse(baudRate));

            try
            {
                IC7300.open();
                // Only hour and minute are sent, so waiting for a new minute makes the radio's
                // seconds start near zero.
                waitForClock();
                // Read after the wait so the value is that of the new minute.
                DateTime currentTime = DateTime.Now;
                if (setUTC)
                {
                    currentTime = currentTime.ToUniversalTime();
                }

                int hour = currentTime.Hour;
                int minute = currentTime.Minute;

                int day = currentTime.Day;
                int month = currentTime.Month;
                // Fits the byte and BCD conversion only for years 2000 to 2099.
                int year = (currentTime.Year - 2000);

                Console.WriteLine("Setting date and time to " + currentTime.ToString());

                Console.Write("Setting time...");
                if (IC7300.setTime((byte)hour, (byte)minute))
                {
                    Console.WriteLine("Time has been set.");
                    Console.Write("Setting date...");
                    // The date is only sent after the time was acknowledged.
                    if (IC7300.setDate((byte)month, (byte)day, (byte)year))
                    {
                        Console.WriteLine("Date has been set");
                    } else
                    {
                        Console.WriteLine("Setting date failed.");
                    }
                }
                else
                {
                    Console.WriteLine("Setting time failed.");
                }
            } catch(Exception e)
            {
                Console.WriteLine("Error setting date and time");
                Console.WriteLine(e.Message);
                Console.WriteLine("Make sure that " + comPort + " is the port the IC-7300 is connected to and not in use by any other software.");
                Console.WriteLine("Date and time were not set");
                return;
            }
            finally
            {
                // Runs even after the return in the catch block, so the port is always released.
                IC7300.close();
            }
        }

        /// <summary>
        /// Validates the com port exists on the computer.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>true if it exists, otherwise false</returns>
        private static bool validateComPort(String port)
        {
            String[] portNames = SerialPort.GetPortNames();
            foreach (String portName in portNames)
            {
                if (portName.Equals(port, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for the clock on the computer to be synchronized to the start of a new minute.
        /// </summary>
        private static void waitForClock()
        {
            DateTime currentTime = DateTime.Now;
            int seconds = currentTime.Second;
            int startMinute = currentTime.Minute;
            Console.Write("Waiting for " + (60 - seconds).ToString() + " seconds \r");
            while (DateTime.Now.Minute == startMinute)
            {
                seconds = DateTime.Now.Second;
                // Prints every 5 seconds; the trailing \r makes each message overwrite the
                // previous one.
                if ((60-seconds) % 5 == 0)
                {
                    Console.Write("Waiting for " + (60 - seconds).ToString() + " seconds \r");
                }
                // Polling once a second means the loop ends up to about a second after the minute
                // changes.
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }
        }
    }
}
