/*
 * Runs end-to-end tests of the PhaserCommandLine program against the simulated CAN device. The
 * Board fixture starts the device once on a free loopback UDP port and creates a temporary folder
 * for files. Each test then starts the command-line program as a separate dotnet process, pointed
 * at that port through CANBUS_PORT, feeds its stdin and checks its stdout, the files it writes, or
 * device memory read back by a later run. Device state such as the serial number, RAM, DTCs and
 * Control bytes carries over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PhaserBootloaderLibrary;
using Xunit;

namespace PhaserCommandLine.Tests
{
    /// <summary>
    /// stubs/SimulatedDevice, started on a free port for the tests, which use it one at a time.
    /// </summary>
    public sealed class Board : IDisposable
    {
        /// <summary>
        /// FreePort lets the OS pick an unused loopback UDP port, then frees it so the device
        /// process can bind it.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Test files such as hex images and logs are written here, and Dispose deletes the folder
        /// with everything in it.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Process device;

        public Board()
        {
            device = Start("SimulatedDevice.dll", Port, null);
            // Blocks until the simulated device writes its first line, so no test starts before
            // that output appears.
            device.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS assign a port, which is read back and freed when the socket is
            // disposed on return.
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Runs "dotnet &lt;program&gt;" from the test output folder with stdin and stdout
        /// redirected, passing args through unchanged.
        /// </summary>
        public static Process Start(string program, int port, IDictionary<string, string> environment, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            args.ToList().ForEach(info.ArgumentList.Add);
            // Clears adapter lists inherited from the test process, so a child sees only the
            // stubs' defaults (for example USBCAN_DEVICES is "UsbCanDevice 1") unless environment
            // sets them.
            foreach (var name in new[] { "USBCAN_DEVICES", "USBCANPT_DEVICES", "BLUETOOTH_DEVICES" })
                info.Environment.Remove(name);
            foreach (var setting in environment ?? new Dictionary<string, string>())
                info.Environment[setting.Key] = setting.Value;
            // Set last, so it overrides any CANBUS_PORT given in environment or inherited; the
            // stub nodes send their frames to this port.
            info.Environment["CANBUS_PORT"] = port.ToString();
            return Process.Start(info);
        }

        public void Dispose()
        {
            // The device is killed and waited for before the folder it may still use is deleted.
            device.Kill();
            device.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same Board, so one simulated device serves
    /// all of them.
    /// </summary>
    public class JobTests : IClassFixture<Board>
    {
        private readonly Board board;

        public JobTests(Board board)
        {
            this.board = board;
        }

        private string RunWith(IDictionary<string, string> environment, string input, params string[] args)
        {
            using var program = Board.Start("PhaserCommandLine.dll", board.Port, environment, args);
            // Closing stdin gives the program end of input, so a prompt waiting for more commands
            // ends instead of hanging.
            program.StandardInput.Write(input);
            program.StandardInput.Close();
            // Output is read to the end before WaitForExit, so the child never blocks on a full
            // stdout pipe; a run taking over 60 s fails the test.
            var output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(60000));
            return output;
        }

        private string Run(params string[] args)
        {
            return RunWith(null, "", args);
        }

        private string Upload(string space, int address, int count)
        {
            // Reads count bytes at address in the named memory space and returns them as text like
            // "0x01 0x02".
            return Run("-?", "-%", space, "-#", address.ToString(), "-&", count.ToString(), "--exit").Trim();
        }

        private string File(string name)
        {
            return Path.Combine(board.Folder, name);
        }

        /// <summary>
        /// One Intel HEX line: count, address, type, data and checksum.
        /// </summary>
        private static string Record(int address, byte type, params byte[] data)
        {
            // Count, address high and low byte, and type come first, with only the low 16 bits of
            // address kept. Example: Record(0x10, 0, 1, 2) gives bytes 02 00 10 00 01 02, summing
            // to 0x15, so the checksum is (byte)-0x15 = 0xEB and the line is ":020010000102EB".
            var record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
        }

        private string HexFile(string name, byte[] data)
        {
            // One data record at address 0x10, then the end-of-file record ":00000001FF".
            System.IO.File.WriteAllLines(File(name), new[] { Record(0x10, 0, data), Record(0, 1) });
            return File(name);
        }

        [Fact]
        public void HelpPrintsUsageAndAnUnknownOptionRunsNothing()
        {
            Assert.Contains("Usage: PhaserCommandLine", Run("-h", "--exit"));
            // The unknown option must stop the whole run, so the -i before it prints nothing.
            var output = Run("-i", "-Z", "--exit");
            Assert.Contains("Unknown option 'Z'", output);
            Assert.DoesNotContain("Device Information", output);
        }

        [Fact]
        public void PromptRunsEachLineOnTheOpenedDevice()
        {
            // Stdin holds an empty line, "-i" and "--exit". Three parts mean two "Device
            // Information:" blocks, one from the argument -i and one from the prompt.
            var output = RunWith(null, "\n-i\n--exit\n", "-i");
            Assert.Contains("Enter Additional Commands or '--exit' to exit application.", output);
            Assert.Equal(3, output.Split("Device Information:").Length);
        }

        [Fact]
        public void CommandStringRunsEachCommandAndExits()
        {
            // After "--", one argument holds ';'-separated commands; the program runs them and
            // exits without prompting.
            var output = Run("--", "-s 5;-i");
            Assert.Contains("Serial Number: 5", output);
            Assert.DoesNotContain("Enter Additional Commands", output);
            // A command inside the string may carry its own space-separated options and file
            // paths.
            Run("--", "-c -n " + HexFile("my-fw.hex", new byte[] { 1 }) + " -o " + File("my-out.hex"));
            Assert.True(System.IO.File.Exists(File("my-out.hex")));
        }

        [Fact]
        public void ReadDeviceInfo()
        {
            var output = Run("-i", "--exit");
            Assert.Contains("Device Information:", output);
            Assert.Contains("FPGA Type: 8", output);
        }

        [Fact]
        public void WriteSerialNumberIsReadBackInTheNextRun()
        {
            Run("-s", "123456789", "--exit");
            Assert.Contains("Serial Number: 123456789", Run("-i", "--exit"));
        }

        [Fact]
        public void WriteSkuAndRefuseANonNumericOne()
        {
            Run("-d", "32451", "--exit");
            Assert.Contains("Device Type: 32451", Run("-i", "--exit"));
            // A non-numeric value prints usage, and the device type from the earlier run is left
            // as it was.
            Assert.Contains("Usage: PhaserCommandLine", Run("-d", "abc", "--exit"));
            Assert.Contains("Device Type: 32451", Run("-i", "--exit"));
        }

        [Fact]
        public void ClearDTCs()
        {
            // An out-of-range read, refused as DownloadAndUploadMemory shows, comes first so that
            // the DTC area is expected to hold something nonzero.
            Upload("RAM", 300, 1);
            Assert.NotEqual(string.Join(" ", Enumerable.Repeat("0x00", 32)), Upload("DTC", 0, 32));
            Run("-y", "--exit");
            Assert.Equal(string.Join(" ", Enumerable.Repeat("0x00", 32)), Upload("DTC", 0, 32));
        }

        [Fact]
        public void DownloadAndUploadMemory()
        {
            Run("-!", "-%", "RAM", "-#", "16", "-q", "0x01 0x02 0x03 0x04", "--exit");
            Assert.Equal("0x01 0x02 0x03 0x04", Upload("RAM", 16, 4));
            Run("-!", "-%", "RAM", "-#", "20", "-q", "0x44 0x05 0x06 0x07 0x08", "--exit");
            // Reading from 19 shows the last byte of the first write next to the second write, so
            // neither write touched its neighbour.
            Assert.Equal("0x04 0x44 0x05 0x06 0x07 0x08", Upload("RAM", 19, 6));
            Assert.Contains("out of range", Upload("RAM", 300, 1));
        }

        [Fact]
        public void ReadAndClearErrorLog()
        {
            Upload("RAM", 300, 1);
            // The refused read is expected in the log. The next -g finds the log already cleared
            // and creates no file.
            Run("-g", "-n", File("log.txt"), "--exit");
            Assert.Contains("Request 0x02 refused", System.IO.File.ReadAllText(File("log.txt")));
            Run("-g", "-n", File("empty.txt"), "--exit");
            Assert.False(System.IO.File.Exists(File("empty.txt")));
        }

        [Fact]
        public void EnterBootloader()
        {
            Run("-j", "--exit");
            Assert.Equal("0x01", Upload("Control", 0, 1));
        }

        [Fact]
        public void BusTerminationAlone()
        {
            // Stdin "--exit" ends the prompt that follows -k. The setting is then read back from
            // Control byte 1.
            Assert.Contains("Bus termination set to On", RunWith(null, "--exit\n", "-k", "1"));
            Assert.Equal("0x01", Upload("Control", 1, 1));
        }

        [Theory]
        [InlineData("--quickfeatures", 0x10, 0x5A)]
        [InlineData("--quickfeatureserrors", 0x3B, 0x7F)]
        public void QuickFeaturesAnswerTheDiagnosticModeFrame(string option, byte second, byte answer)
        {
            // The test acts as one more node on the bus: the empty datagram joins it, like
            // CanBusNode.Open.
            using var node = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var bus = new IPEndPoint(IPAddress.Loopback, board.Port);
            node.Send(new byte[0], 0, bus);
            using var program = Board.Start("PhaserCommandLine.dll", board.Port, null, option);
            program.StandardInput.Close();
            // The frame is Id 0x241 as a little-endian uint32, then eight data bytes starting 0x02
            // and the byte under test.
            var frame = BitConverter.GetBytes(0x241).Concat(new byte[] { 0x02, second, 0, 0, 0, 0, 0, 0 }).ToArray();
            byte[] reply = null;
            // The program may not have joined the bus yet, so the frame is sent again every 100 ms
            // (Poll takes microseconds), up to 100 times, until a datagram comes back.
            for (var i = 0; i < 100 && reply == null; i++)
            {
                node.Send(frame, frame.Length, bus);
                if (node.Client.Poll(100000, SelectMode.SelectRead))
                    reply = node.Receive(ref bus);
            }
            Assert.Contains("ID: 0241 Data: 02-" + second.ToString("X2"), program.StandardOutput.ReadToEnd());
            Assert.Equal(0x641u, BitConverter.ToUInt32(reply, 0));
            // reply[4] is the first data byte after the 4-byte Id, so reply[5] is the second.
            Assert.Equal(answer, reply[5]);
        }

        [Fact]
        public void ChecksumHeaderWriteWithoutAdapterAndNotFromABadFile()
        {
            // An empty list leaves no USB-CAN adapter, which -c must not need, since no "Error"
            // may appear.
            var noAdapter = new Dictionary<string, string> { ["USBCAN_DEVICES"] = "" };
            var output = RunWith(noAdapter, "", "-c", "-n", HexFile("orig.hex", Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()), "-o", File("dest.hex"), "--exit");
            Assert.DoesNotContain("Error", output);
            // The first line of dest.hex must be a data record at address 0 holding two
            // little-endian int32 values, 20 and 4*0xFF+136 = 1156.
            var header = BitConverter.GetBytes(20).Concat(BitConverter.GetBytes(4 * 0xFF + 136)).ToArray();
            Assert.Equal(Record(0, 0, header), System.IO.File.ReadLines(File("dest.hex")).First());

            // The record's checksum (its last two hex digits) is replaced by "00", so the file
            // fails its checksum and no output file may be written.
            System.IO.File.WriteAllText(File("bad.hex"), Record(0x10, 0, 1, 2)[..^2] + "00" + "\n:00000001FF\n");
            RunWith(noAdapter, "", "-c", "-n", File("bad.hex"), "-o", File("none.hex"), "--exit");
            Assert.False(System.IO.File.Exists(File("none.hex")));
        }

        [Fact]
        public void WriteAndReadMicrocontrollerWithAndWithoutSalsa20()
        {
            foreach (var salsa20 in new[] { "true", "false" })
            {
                // Fresh random bytes on each pass keep a back.hex left from the previous pass from
                // matching.
                var data = Guid.NewGuid().ToByteArray();
                Run("-uw", "-v", "-z", salsa20, "-n", HexFile("fw.hex", data), "--exit");
                Run("-ur", "-n", File("back.hex"), "--exit");
                Assert.Contains(Record(0x10, 0, data), System.IO.File.ReadAllText(File("back.hex")));
            }
        }

        [Fact]
        public void WriteReconfigureAndReadFPGA()
        {
            var data = Guid.NewGuid().ToByteArray();
            Run("-fw4", "-x", "-v", "-n", HexFile("fpga.hex", data), "--exit");
            Run("-fr4", "-n", File("back.hex"), "--exit");
            Assert.Contains(Record(0x10, 0, data), System.IO.File.ReadAllText(File("back.hex")));
            // -x is checked through Control byte 2, which the write sets to 1.
            Assert.Equal("0x01", Upload("Control", 2, 1));
            Run("-fr6", "-n", File("big.hex"), "--exit");
            // The read image must contain an extended linear address record setting the upper 16
            // address bits to 1, so it reaches past 0xFFFF.
            Assert.Contains(Record(0, 4, 0x00, 0x01), System.IO.File.ReadAllText(File("big.hex")));
        }

        [Fact]
        public void WriteValidatedAndReadEEPROM()
        {
            var data = Guid.NewGuid().ToByteArray();
            Run("-ew", "-n", HexFile("ee.hex", data), "--exit");
            Run("-er", "-n", File("back.hex"), "--exit");
            Assert.Contains(Record(0x10, 0, data), System.IO.File.ReadAllText(File("back.hex")));
        }

        [Fact]
        public void PingRunsBeforeEachCommand()
        {
            // In the run that passes --calbootloadoff, Control byte 3 reads 0x00; the next plain
            // run reads it as 0x01.
            Assert.Equal("0x00", Run("--calbootloadoff", "-?", "-%", "Control", "-#", "3", "-&", "1", "--exit").Trim());
            Assert.Equal("0x01", Upload("Control", 3, 1));
            // No simulated device listens on this fresh port, so with -t 200 the reads time out
            // and -i reports no information.
            using var absent = Board.Start("PhaserCommandLine.dll", Board.FreePort(), null, "-t", "200", "-i", "--exit");
            var output = absent.StandardOutput.ReadToEnd();
            Assert.Contains("CAN read timed out", output);
            Assert.Contains("Device information not available.", output);
        }

        [Fact]
        public void ReadIntelHexExtendedAddress()
        {
            var image = new Image(new AlteraFPGAFlash(AlteraFPGAFlash.FlashSize._16KFPGASize), 0);
            var text = string.Join("\n", Record(0, 4, 0x00, 0x01), Record(0x10, 0, 5, 6), Record(0, 1));
            // The type-4 record sets the upper address bits to 0x0001, so data at 0x10 lands at
            // 0x10010 in Image.Data.
            Assert.True(image.Parse(new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text)))));
            Assert.Equal(new byte[] { 5, 6 }, image.Data[0x10010..0x10012]);
        }

        [Fact]
        public void ListAdaptersOfBothFamilies()
        {
            var adapters = new Dictionary<string, string> { ["USBCAN_DEVICES"] = "UsbCanDevice 1;UsbCanDevice 2", ["USBCANPT_DEVICES"] = "PT 1" };
            var output = RunWith(adapters, "", "-l", "--exit");
            // Two USB-CAN names plus one PT name make three "Device Path: " entries, one fewer
            // than the split parts.
            Assert.Equal(3, output.Split("Device Path: ").Length - 1);
            Assert.Contains("Device Path: PT 1", output);
        }

        [Fact]
        public void SecondFamilyWhenTheFirstHasNoneAndAnUnlistedPathFails()
        {
            var second = new Dictionary<string, string> { ["USBCAN_DEVICES"] = "", ["USBCANPT_DEVICES"] = "PT 1" };
            // With the first family empty, the path is opened in the PT family.
            Assert.Contains("Device Information:", RunWith(second, "", "-p", "PT 1", "-i", "--exit"));
            // "Missing" is in neither list, so the stub's Open returns an error and the program
            // reports it.
            Assert.Contains("Error initializing USB to CAN device: ", Run("-p", "Missing", "-i", "--exit"));
        }

        [Fact]
        public void ListBluetoothBridgesByPrefix()
        {
            var bridges = new Dictionary<string, string> { ["BLUETOOTH_DEVICES"] = "BRITETOR 1;OTHER 2" };
            // With no --btprefix only "BRITETOR 1" is listed. A prefix that nothing matches gives
            // the "none found" message.
            var output = RunWith(bridges, "", "--bluetoothlist", "--exit");
            Assert.Contains("BRITETOR 1", output);
            Assert.DoesNotContain("OTHER 2", output);
            Assert.Contains("OTHER 2", RunWith(bridges, "", "--bluetoothlist", "--btprefix", "OTHER", "--exit"));
            Assert.Contains("No Bluetooth devices were found.", RunWith(bridges, "", "--bluetoothlist", "--btprefix", "NONE", "--exit"));
        }

        [Fact]
        public void ReadDeviceInfoOverBluetooth()
        {
            // Connecting by name needs no environment here, and an unknown name reports a
            // Bluetooth initialisation error.
            Assert.Contains("Device Information:", Run("--bluetoothname", "BRITETOR 1", "-i", "--exit"));
            Assert.Contains("Error initializing BT to CAN device: ", Run("--bluetoothname", "Missing", "-i", "--exit"));
        }
    }
}
