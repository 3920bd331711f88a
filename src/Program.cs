/*
 * Runs a console terminal for a device on a serial port. The user picks a COM port and baud rate
 * from a menu, or types them in, then sets RTS and DTR. After that, each recognised key press is
 * logged, echoed and written to the port as one character, and P is followed by a zero-padded
 * value. Incoming bytes and line errors arrive through the DataReceived and ErrorReceived
 * handlers, which print and log them alongside the main key loop. Every step goes both to the
 * console and through Logger.Log, which appends a timestamped line to log.txt.
 */
using System;
using System.IO.Ports;
using System.Text;
using LANRIVO.Logging.Disk;

namespace LANRIVO
{
    class Program
    {
        /// <summary>
        /// Assigned in Main only; the handlers reach the port through their sender argument
        /// instead. It stays null when the SerialPort constructor throws, which is why the finally
        /// block closes it with the null-conditional operator.
        /// </summary>
        private static SerialPort _serialPort;

        /// <summary>
        /// Loop flag for the key loop: only the Q case clears it, and it is set back to true right
        /// before the loop starts.
        /// </summary>
        private static bool _continue = true;

        static void Main(string[] args)
        {
            // Written to both log.txt and the console at start, so each run's entries in the log
            // begin with the same line.
            Logger.Log("mm2 application start, (c) 2011 Ing. Jozef Vzorny");
            Console.WriteLine("mm2 application start, (c) 2011 Ing. Jozef Vzorny");
            
            Console.WriteLine("zvol port");
            Console.WriteLine("0 - manualne");
            Console.WriteLine("1 - COM1:1200 baud");
            Console.WriteLine("2 - COM1:2400 baud");
            Console.WriteLine("3 - COM1:4800 baud");
            Console.WriteLine("4 - COM1:9600 baud");
            Console.WriteLine("5 - COM2:1200 baud");
            Console.WriteLine("6 - COM2:2400 baud");
            Console.WriteLine("7 - COM2:4800 baud");
            Console.WriteLine("8 - COM2:9600 baud");
            Console.WriteLine("ina - exit");
            string message = "";
            // Zero in either of these means the port is not opened. Cases 1 to 8 set both, the
            // manual case parses both, and the default case leaves them at zero.
            int portnum = 0;
            int baud = 0;
            // Never changed below, so every port is opened with no parity, 8 data bits and one
            // stop bit.
            Parity parity = Parity.None;
            // ReadKey returns on a single key press without Enter and echoes it; the empty
            // WriteLine after it moves the cursor past the echoed character.
            var key = Console.ReadKey();
            Console.WriteLine("");
            switch (key.KeyChar)
            {
                case '0':
                    message = "choosed 0 - manualne";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    Console.WriteLine("zadaj cislo COM(a potom enter)");
                    message = Console.ReadLine();
                    Logger.Log("COM" + message);
                    Console.WriteLine("COM" + message);
                    // Text that is not a whole number leaves the value at 0, so nothing is opened.
                    int.TryParse(message, out portnum);
                    Console.WriteLine("zadaj baud(a potom enter)");
                    message = Console.ReadLine();
                    Logger.Log("baud=" + message);
                    Console.WriteLine("baud=" + message);
                    // Any nonzero value passes the later check; for example, typing 3 and then
                    // 19200 opens COM3 at 19200 baud. Errors raised by the constructor or by Open
                    // are caught by the catch block below.
                    int.TryParse(message, out baud);
                    break;
                case '1':
                    message = "choosed 1 - COM1:1200 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 1;
                    baud = 1200;
                    break;
                case '2':
                    message = "choosed 2 - COM1:2400 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 1;
                    baud = 2400;
                    break;
                case '3':
                    message = "choosed 3 - COM1:4800 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 1;
                    baud = 4800;
                    break;
                case '4':
                    message = "choosed 4 - COM1:9600 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 1;
                    baud = 9600;
                    break;
                case '5':
                    message = "choosed 5 - COM2:1200 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 2;
                    baud = 1200;
                    break;
                case '6':
                    message = "choosed 6 - COM2:2400 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 2;
                    baud = 2400;
                    break;
                case '7':
                    message = "choosed 7 - COM2:4800 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 2;
                    baud = 4800;
                    break;
                case '8':
                    message = "choosed 8 - COM2:9600 baud";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    portnum = 2;
                    baud = 9600;
                    break;
                // Any key without a case, 9 included, counts as exit and leaves port and baud at
                // zero.
                default:
                    Logger.Log("choosed exit");
                    Console.WriteLine("choosed exit");
                    break;
            }
            // Both must be nonzero, so the exit choice or an unparsable manual entry skips the
            // whole port section and goes to the final prompt.
            if (portnum != 0 && baud != 0)
            {
                try
                {
                    message = "opening port...";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    // The port name is built from the number, e.g. portnum 2 gives "COM2".
                    _serialPort = new SerialPort(string.Format("COM{0}", portnum), baud, parity, 8, StopBits.One);
                    Console.WriteLine("RTS N=off, A=on (A je odporucane)");
                    key = Console.ReadKey();
                    Console.WriteLine("");
                    // Only A or a turns RTS on; any other key, N included, leaves it off. DTR
                    // below follows the same rule.
                    _serialPort.RtsEnable = key.KeyChar == 'A' || key.KeyChar == 'a';
                    Console.WriteLine("DTR N=off, A=on (N je odporucane)");
                    key = Console.ReadKey();
                    Console.WriteLine("");
                    _serialPort.DtrEnable = key.KeyChar == 'A' || key.KeyChar == 'a';
                    // With InfiniteTimeout, Write blocks until the data is accepted
                    // and never times out.
                    _serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
                    _serialPort.WriteTimeout = SerialPort.InfiniteTimeout;
                    // Handlers are attached before Open so events raised once the port is open
                    // reach them. SerialPort raises these events on a secondary thread, so their
                    // console output can interleave with the key loop's.
                    _serialPort.DataReceived += _serialPort_DataReceived;
                    _serialPort.ErrorReceived += _serialPort_ErrorReceived;
                    _serialPort.Open();
                    message = "opened";
                    Logger.Log(message);
                    Console.WriteLine(message);

                    Console.WriteLine("len pre rezim usek:");
                    Console.WriteLine(" R-reset");
                    Console.WriteLine(" S-stav meraca");
                    Console.WriteLine(" E-koniec rezimu USEK");
                    Console.WriteLine("ostatne:");
                    Console.WriteLine(" T-zobrazenie casu");
                    Console.WriteLine(" P-nastavenie predvolby");
                    Console.WriteLine("rezimy:");
                    Console.WriteLine(" D-dotazovaci rezim");
                    Console.WriteLine(" C-cyklicke vysielanie stavu");
                    Console.WriteLine(" I-inkrementalne-TODO");
                    Console.WriteLine("ostatne:");
                    Console.WriteLine(" A-udaje v ASCII");
                    Console.WriteLine(" K-udaje kompresovane");
                    Console.WriteLine(" V-vpred");
                    Console.WriteLine(" Z-vzad");
                    Console.WriteLine(" M-prepnutie na rezim USEK");
                    Console.WriteLine("");
                    Console.WriteLine("Type Q to exit");
                    _continue = true;
                    // Each pass blocks on one key press; a key that no case matches is ignored and
                    // nothing is sent.
                    while (_continue)
                    {
                        key = Console.ReadKey();
                        Console.WriteLine("");
                        switch (key.KeyChar)
                        {
                            case 'R':
                            case 'r':
                                Logger.Log("R");
                                Console.WriteLine("R");
                                _serialPort.Write("R");
                                break;
                            case 'T':
                            case 't':
                                Logger.Log("T");
                                Console.WriteLine("T");
                                _serialPort.Write("T");
                                break;
                            case 'D':
                            case 'd':
                                Logger.Log("D");
                                Console.WriteLine("D");
                                _serialPort.Write("D");
                                break;
                            case 'V':
                            case 'v':
                                Logger.Log("V");
                                Console.WriteLine("V");
                                _serialPort.Write("V");
                                break;
                            case 'Z':
                            case 'z':
                                Logger.Log("Z");
                                Console.WriteLine("Z");
                                _serialPort.Write("Z");
                                break;
                            case 'A':
                            case 'a':
                                Logger.Log("A");
                                Console.WriteLine("A");
                                _serialPort.Write("A");
                                break;
                            case 'K':
                            case 'k':
                                Logger.Log("K");
                                Console.WriteLine("K");
                                _serialPort.Write("K");
                                break;
                            case 'E':
                            case 'e':
                                Logger.Log("E");
                                Console.WriteLine("E");
                                _serialPort.Write("E");
                                break;
                            case 'M':
                            case 'm':
                                Logger.Log("M");
                                Console.WriteLine("M");
                                _serialPort.Write("M");
                                break;
                            case 'P':
                            case 'p':
                                Logger.Log("P");
                                Console.WriteLine("P");
                                Console.WriteLine("zadajte hodnotu(max 6 cislic a potom stlac):");
                                message = Console.ReadLine();
                                // ReadLine returns null when console input has ended, and then
                                // nothing is sent.
                                if (message != null)
                                {
                                    message = message.Trim();
                                    var messageLen = message.Length;
                                    // Left-pads with zeros up to six characters: "42" becomes
                                    // "000042" and is sent as "P000042", and an empty entry gives
                                    // "P000000". Longer input is sent unchanged, and the text is
                                    // never checked for digits.
                                    while (messageLen < 6)
                                    {
                                        message = "0" + message;
                                        messageLen++;
                                    }
                                    Logger.Log("P" + message);
                                    Console.WriteLine("P" + message);
                                    _serialPort.Write("P" + message);
                                }
                                break;
                            case 'S':
                            case 's':
                                Logger.Log("S");
                                Console.WriteLine("S");
                                _serialPort.Write("S");
                                break;
                            case 'C':
                            case 'c':
                                Logger.Log("C");
                                Console.WriteLine("C");
                                _serialPort.Write("C");
                                break;
                            case 'I':
                            case 'i':
                                Logger.Log("I");
                                Console.WriteLine("I");
                                _serialPort.Write("I");
                                break;
                            case 'Q':
                            case 'q':
                                // Clearing the flag ends the loop after this pass; nothing is
                                // written to the port for Q.
                                _continue = false;
                                Logger.Log("quit");
                                Console.Write("quit");
                                break;
                        }
                    }
                    message = "closing port...";
                    Logger.Log(message);
                    Console.WriteLine(message);
                    // Reached only when nothing above threw. An exception skips straight to the
                    // catch, which logs only the exception message, and the finally closes the port.
                    _serialPort.Close();
                    message = "closed";
                    Logger.Log(message);
                    Console.WriteLine(message);
                }
                catch (Exception exception)
                {
                    // Only the exception message is kept; its type and stack trace are not logged.
                    message = exception.Message;
                    Logger.Log(message);
                    Console.WriteLine(message);
                }
                finally
                {
                    // The null-conditional covers the case where the constructor threw and the
                    // field is still null; on the normal path this is a second Close of an already
                    // closed port.
                    _serialPort?.Close();
                    Logger.Log("app exit");
                }
            }
            // Reached on every path, port opened or not, so the console stays open until one more
            // key is pressed.
            Console.WriteLine("press any key to exit app");
            key = Console.ReadKey();
        }

        static void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Prints the error kind, e.g. "e:Frame" for a framing error, with no line break, so it
            // runs into the next console output; the log gets the same text on its own timestamped
            // line.
            Console.Write(string.Format("e:{0}", e != null ? e.EventType.ToString() : "null"));
            Logger.Log(string.Format("e:{0}", e != null ? e.EventType.ToString() : "null"));
        }

        private static void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The port is taken from sender rather than from the static field.
            var sp = (SerialPort)sender;
            // Drains the whole input buffer, so bytes that arrive while one chunk is being printed
            // are read by the next pass rather than waiting for another event.
            while (sp.BytesToRead > 0)
            {
                var sb = new StringBuilder();
                var num = sp.BytesToRead;
                var ba = new byte[num];
                // Read can return fewer bytes than requested, so the loop below counts up to rr,
                // not num.
                var rr = sp.Read(ba, 0, num);
                for (var i = 0; i < rr; i++)
                {
                    // Each byte is written as a decimal value with a leading space, so the bytes
                    // 0x41 0x0D appear as " 65 13".
                    sb.Append(string.Format(" {0}", ba[i].ToString()));
                }
                // Each chunk gets its own "o:" prefix and its own log line, but on the console
                // chunks are not separated by a line break.
                Console.Write(string.Format("o:{0}", sb.ToString()));
                Logger.Log(string.Format("o:{0}", sb.ToString()));
            }
        }
    }
}
