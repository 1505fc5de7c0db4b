/*
 * Runs a console tool that parses command-line options into ArgumentSettings, executes them
 * against a CAN device, and then either processes further ';'-separated command groups or prompts
 * again and again for new option lines. Each new group gets a fresh parser from pSetup and is
 * re-parsed from a token array built by ParseArguments. The open IPCPDevice is copied from the old
 * settings object to the new one, so the device stays open between groups. Chained groups end the
 * program after they run, while the prompt repeats until --exit is parsed, input ends or a parse
 * fails, and the device is released on both normal exit and exceptions.
 */
using System.Collections.Generic;
using CANInterfaces;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using PhaserBootloaderLibrary;
using BluetoothCanDeviceLibrary;
using Fclp;
using System;
using System.Linq;

namespace PhaserCommandLine
{
    class Program
    {
        /// <summary>
        /// Builds a new parser whose Object is a fresh ArgumentSettings, so each call drops every
        /// value parsed before. Single characters map to short options and longer strings to long
        /// options, and SetDefault fills any option not given. Main relies on this fresh state to
        /// reset settings between command groups.
        /// </summary>
        private static FluentCommandLineParser<ArgumentSettings> pSetup()
        {
            // setup our fluent interface mapping
            FluentCommandLineParser<ArgumentSettings> fluentCommandSetup = new FluentCommandLineParser<ArgumentSettings>();
            fluentCommandSetup.Setup(arg => arg.ListCANDevices).As('l');
            // The device path, mask and CAN addresses are bound as text, including the hexadecimal
            // defaults, not as numbers.
            fluentCommandSetup.Setup(arg => arg.CANDevicePath).As('p').SetDefault("UsbCanDevice 1");
            fluentCommandSetup.Setup(arg => arg.CANDeviceMaskString).As('m').SetDefault("0x7FF");
            fluentCommandSetup.Setup(arg => arg.CANDeviceTxAddressString).As('a').SetDefault("0x7E4");
            fluentCommandSetup.Setup(arg => arg.CANDeviceRxAddressString).As('b').SetDefault("0x7EC");
            fluentCommandSetup.Setup(arg => arg.CANDeviceTimeout).As('t').SetDefault(6000);
            fluentCommandSetup.Setup(arg => arg.ReadDeviceInfo).As('i');
            fluentCommandSetup.Setup(arg => arg.Filename).As('n');
            fluentCommandSetup.Setup(arg => arg.OutputFilename).As('o');
            fluentCommandSetup.Setup(arg => arg.IsMicrocontroller).As('u');
            fluentCommandSetup.Setup(arg => arg.IsFPGA).As('f');
            fluentCommandSetup.Setup(arg => arg.IsEEPROM).As('e');
            fluentCommandSetup.Setup(arg => arg.Is4KFPGA).As('4');
            fluentCommandSetup.Setup(arg => arg.Is8KFPGA).As('8');
            fluentCommandSetup.Setup(arg => arg.Is16KFPGA).As('6');
            fluentCommandSetup.Setup(arg => arg.ReconfigureFPGA).As('x');
            fluentCommandSetup.Setup(arg => arg.IsChecksumHeaderWrite).As('c');
            fluentCommandSetup.Setup(arg => arg.Read).As('r');
            fluentCommandSetup.Setup(arg => arg.Write).As('w');
            fluentCommandSetup.Setup(arg => arg.Verify).As('v');
            fluentCommandSetup.Setup(arg => arg.SerialNumber).As('s');
            fluentCommandSetup.Setup(arg => arg.DeviceType).As('d');
            fluentCommandSetup.Setup(arg => arg.ClearDTCs).As('y');
            fluentCommandSetup.Setup(arg => arg.IsHelp).As('h');
            fluentCommandSetup.Setup(arg => arg.ReadErrorLog).As('g');
            // UseSalsa20 defaults to true, so it stays on unless the option sets it to false.
            fluentCommandSetup.Setup(arg => arg.UseSalsa20).As('z').SetDefault(true);
            fluentCommandSetup.Setup(arg => arg.EnterBootloader).As('j').SetDefault(false);
            fluentCommandSetup.Setup(arg => arg.BusTermination).As('k').SetDefault(-1);
            fluentCommandSetup.Setup(arg => arg.Download).As('!').SetDefault(false);
            fluentCommandSetup.Setup(arg => arg.Upload).As('?').SetDefault(false);

            fluentCommandSetup.Setup(arg => arg.Extension).As('%');
            fluentCommandSetup.Setup(arg => arg.Address).As('#');
            fluentCommandSetup.Setup(arg => arg.Count).As('&');
            fluentCommandSetup.Setup(arg => arg.Data).As('q');
            fluentCommandSetup.Setup(arg => arg.ElementSize).As('$');

            fluentCommandSetup.Setup(arg => arg.QuickFeatures).As("quickfeatures");
            fluentCommandSetup.Setup(arg => arg.QuickFeaturesErrors).As("quickfeatureserrors");

            fluentCommandSetup.Setup(arg => arg.BluetoothList).As("bluetoothlist");
            fluentCommandSetup.Setup(arg => arg.BluetoothName).As("bluetoothname");
            fluentCommandSetup.Setup(arg => arg.BTPrefix).As("btprefix");

            fluentCommandSetup.Setup(arg => arg.CALBLModeOff).As("calbootloadoff").SetDefault(false);

            fluentCommandSetup.Setup(arg => arg.Exit).As("exit").SetDefault(false);


            // this is our additional program command options prompt that repeats until user provides '--exit' option


            fluentCommandSetup.Setup(arg => arg.CommandString).As("").SetDefault("?");
            // CommandString is bound to the empty option name with default "?", and Main reads "?"
            // as meaning no further command group remains.
            return fluentCommandSetup;

        }

        /// <summary>
        /// Turns only the first ';'-separated segment of commandString into argv-style tokens; args
        /// is not read. The text is split at each " -", and a segment that starts with "-" and
        /// holds a space becomes two tokens: the option, then everything after its first space as
        /// one value. Example: "-p UsbCanDevice 1 -i;-r" gives "-p", "UsbCanDevice 1", "-i". An
        /// empty segment, as from "" or ";-r", returns an empty array.
        /// </summary>
        private static string[] ParseArguments(string[] args, string commandString)
        {
            // get all the parameters and split to array
            string input = commandString.Substring(0, commandString.Contains(";") ? commandString.IndexOf(';') : commandString.Length);
            bool isDone = input == "";
            List<string> returnArgs = new List<string>();
            while (!isDone)
            {
                // cycle through the list until we have no more commands
                string option = input.Substring(0, input.IndexOf(" -") > 0 ? input.IndexOf(" -") : input.Length);
                input = input.Remove(0, option.Length);
                if (input == "")
                {
                    isDone = true;
                }
                // Drops the single space that separated this option from the next "-".
                input = input.StartsWith(" ") ? input.Remove(0, 1) : input;
                if (option.StartsWith("-") && option.Contains(" "))
                {
                    // this is the case where a single string was passed as the parameter
                    // it was missed by the fluent parser, rework it so the length is
                    // ax accepted
                    string first = option.Substring(0, option.IndexOf(" "));
                    // Keeps a value that contains spaces, such as a device path, together as one
                    // token.
                    option = option.Remove(0, option.IndexOf(" "));
                    returnArgs.Add(first);
                    option = option.StartsWith(" ") ? option.Remove(0, 1) : option;
                    returnArgs.Add(option);
                }
                else returnArgs.Add(option);

            }
            return returnArgs.ToArray();
        }
        static void Main(string[] args)
        {
            var fluentCommandLineParser = pSetup();
            var result = fluentCommandLineParser.Parse(args);
            bool bexitAfter = false;
            if (result.HasErrors)
            {
                Console.WriteLine(result.ErrorText);
            }
            else
            {
                try
                {
                    // The outer loop makes one pass per interactive prompt. It runs only once when
                    // chained groups were given, because bexitAfter is then set.
                    do
                    {
                        // Execute is blocked on with .Result and receives the token count. A false
                        // result shows help and stops chaining. The inner loop repeats while
                        // CommandString still holds text. A value of "?" means the last parsed
                        // group only needs executing, after which CommandString becomes "" and the
                        // loop ends.
                        do
                        {
                            // process the commands the first time
                            // this will also invoke the retrieve device info and firmware load from file
                            // if such is defined in the command parameters
                            if (!fluentCommandLineParser.Object.Execute(args.Count()).Result)
                            {
                                ArgumentSettings.DoHelp(false);
                                break;
                            }

                            // at this point, the command string has been tokenized
                            if (fluentCommandLineParser.Object.CommandString != "?")
                            {
                                // Once a chained group appears, the prompt below is skipped and
                                // the outer loop stops after this inner loop.
                                bexitAfter = true;

                                // this is the case that we have additional commands passed from the fluent parser engine
                                // remove the commands we have already addressed
                                // requires copying back to the string arrays since the fluent parser rejects them
                                args = ParseArguments(args, fluentCommandLineParser.Object.CommandString);
                                // Peels the consumed tokens off the front of the command text.
                                // Each token's length is removed, plus one following ';' or space,
                                // matching how ParseArguments split it. Example: "-i;-r -n f.bin"
                                // yields the tokens ["-i"] and leaves "-r -n f.bin". When nothing
                                // is left, "?" is stored so the inner loop runs one more Execute
                                // and then stops.
                                string cmdString = fluentCommandLineParser.Object.CommandString;
                                for (int _index = 0; _index < args.Length; _index++)
                                {
                                    cmdString = cmdString.Remove(0, args[_index].Length);
                                    cmdString = cmdString.StartsWith(";") || cmdString.StartsWith(" ") ? cmdString.Remove(0, 1) : cmdString;
                                    if (cmdString == "") cmdString = "?";
                                }
                                // save the open device object
                                IPCPDevice tempDevice = fluentCommandLineParser.Object.CANdevice;
                                // go back and reparse the new parameters
                                fluentCommandLineParser = pSetup();
                                // The new tokens are parsed into a fresh settings object before
                                // the device and the remaining command text are put back.
                                ICommandLineParserResult setUpResult = fluentCommandLineParser.Parse(args);
                                // can't re-save this since when we re-parse, CANdevice will be set = null 
                                // by the default settings; retore the value 
                                fluentCommandLineParser.Object.CANdevice = tempDevice;
                                // restore the command string we need to process post parse
                                fluentCommandLineParser.Object.CommandString = cmdString;
                                // A parse error stops chaining, and the device is still released
                                // after the loops.
                                if (setUpResult.HasErrors)
                                {
                                    Console.WriteLine(setUpResult.ErrorText);
                                    break;
                                }


                            }
                            else fluentCommandLineParser.Object.CommandString = "";
                        } while (fluentCommandLineParser.Object.CommandString != "");


                        // Checks the tokens of the last processed line for "--exit". bexitAfter
                        // also suppresses the prompt after a chained run.
                        if (!String.Join(",", args).Contains("--exit") && !bexitAfter)
                        {
                            // prompt for another command
                            System.Console.WriteLine("");
                            System.Console.WriteLine("Enter Additional Commands or '--exit' to exit application.");
                            // End of input gives null, which is treated as "--exit" so that closed
                            // or redirected stdin ends the loop instead of prompting forever.
                            String tempString = System.Console.ReadLine() ?? "--exit";
                            // Only the text before the first ';' of the typed line is turned into
                            // tokens here.
                            args = ParseArguments(args, tempString);
                            // save the open device object
                            IPCPDevice tempDevice = fluentCommandLineParser.Object.CANdevice;
                            fluentCommandLineParser = pSetup();
                            // Copies the still-open device into the new settings object so the
                            // next pass reuses it.
                            fluentCommandLineParser.Object.CANdevice = tempDevice;
                            ICommandLineParserResult tempResult = fluentCommandLineParser.Parse(args);
                            if (tempResult.HasErrors)
                            {
                                Console.WriteLine(tempResult.ErrorText);
                                // This break leaves the outer loop, so an unparsable line ends the
                                // program after the device is released.
                                break;

                            }
                        }
                    } while (!fluentCommandLineParser.Object.Exit && !bexitAfter);
                    // release the device
                    fluentCommandLineParser.Object.CANdevice?.Release();
                    fluentCommandLineParser.Object.CANdevice = null;
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Error: " + e.Message);
                    // Walks the whole InnerException chain. Failures surfaced through
                    // Execute(...).Result arrive wrapped in an AggregateException, whose own
                    // message does not name the real cause.
                    Exception innerE = e.InnerException;
                    while (innerE != null)
                    {
                        System.Console.WriteLine(innerE.Message);
                        System.Console.WriteLine("");
                        innerE = innerE.InnerException;
                    }
                    System.Console.WriteLine("");
                    //release the device if it was allocated
                    if (fluentCommandLineParser.Object.CANdevice != null)
                    {
                        fluentCommandLineParser.Object.CANdevice.Release();
                        fluentCommandLineParser.Object.CANdevice = null;
                    }
                }
            }
            // Waits for a key only under a debugger, so the console window stays open to read the
            // output.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Console.WriteLine("Press [ENTER] to exit console");
                System.Console.Read();
            }

        }
    }
}
