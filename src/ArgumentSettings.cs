/*
 * Holds the options parsed from a command line for a CAN bus bootloader and device tool, and runs
 * the single action they select. Execute is the entry point. It either lists Bluetooth devices, or
 * obtains a device through the ValidDevice getter and then dispatches to one Do method in a fixed
 * priority order. ValidDevice builds and initializes a PCPDevice over Bluetooth or over one of two
 * USB adapter families, then caches it in CANdevice so later Do methods reuse that same
 * connection. Flash reads and writes go through DoRead and DoWrite, which wrap a flash description
 * in an Image and hand it to PhaserBootloader. The mask and address strings are parsed as hex on
 * every property read.
 */
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using CANInterfaces;
using PhaserBootloaderLibrary;
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;

using UsbCanDeviceLibrary;
using WindBluetoothDeviceLibrary;
namespace PhaserCommandLine
{
    /// <summary>
    /// The caller fills these properties before calling Execute. Options for a lower-priority
    /// action are ignored whenever a higher-priority one is set. CANdevice serves both as an input
    /// and as the cache for the opened connection.
    /// </summary>
    public class ArgumentSettings
    {
        public bool ReadDeviceInfo { get; set; }
        public string Filename { get; set; }
        public string OutputFilename { get; set; }
        /// <summary>
        /// Any nonzero value selects the serial number write. DoSerialNumber passes it on after an
        /// (int) cast.
        /// </summary>
        public Int64 SerialNumber { get; set; }
        public string DeviceType { get; set; }
        public string CANDevicePath { get; set; }
        public string CANDeviceMaskString { get; set; }
        /// <summary>
        /// Null until ValidDevice succeeds. After that, every read of ValidDevice returns this same
        /// object, so the device is initialized at most once per settings instance. A caller can
        /// assign it in advance to skip initialization entirely.
        /// </summary>
        public IPCPDevice CANdevice { get; set; }
        /// <summary>
        /// Recomputed from CANDeviceMaskString on every read, so a change to the string takes
        /// effect immediately. Example: "0x3FF" and "3FF" both give 1023.
        /// </summary>
        public uint CANDeviceMask
        {
            get
            {
                uint deviceMask = 0x07FF;
                // A bad or empty mask string keeps the 0x07FF set just above.
                // Stripping "0x" lets "0x7FF" and "7FF" parse alike. A null string throws here
                // before TryParse runs.
                if (uint.TryParse(CANDeviceMaskString.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint parsedMask))
                    deviceMask = parsedMask;
                return deviceMask;
            }
        }
        public string CANDeviceTxAddressString { get; set; }
        /// <summary>
        /// ValidDevice reads this while building the device. In the Bluetooth path, a value of
        /// 0x7E4 here also replaces both addresses.
        /// </summary>
        public uint CANDeviceTxAddress
        {
            get
            {
                uint deviceTx = 0x0000;
                // Unlike the mask, a string that is not hex yields 0. Example: "0x7E4" becomes
                // 2020.
                uint.TryParse(CANDeviceTxAddressString.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out deviceTx);
                return deviceTx;
            }
        }
        public string CANDeviceRxAddressString { get; set; }
        /// <summary>
        /// Parsed the same way as the Tx address: "0x7EC" gives 2028, a string that is not hex
        /// gives 0, and a null string throws from Replace.
        /// </summary>
        public uint CANDeviceRxAddress
        {
            get
            {
                uint deviceRx = 0x0000;
                uint.TryParse(CANDeviceRxAddressString.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out deviceRx);
                return deviceRx;
            }
        }
        /// <summary>
        /// Copied into the device only after initialization has succeeded, so it is not in effect
        /// while Initialize or InitializeAsync runs.
        /// </summary>
        public int CANDeviceTimeout { get; set; }
        public bool IsMicrocontroller { get; set; }
        public bool IsFPGA { get; set; }
        /// <summary>
        /// DoFPGA tests these in order 4K, 8K, 16K and uses the first one that is set. When none is
        /// set, it falls back to the 4K size.
        /// </summary>
        public bool Is4KFPGA { get; set; }
        public bool Is8KFPGA { get; set; }
        public bool Is16KFPGA { get; set; }
        public bool IsEEPROM { get; set; }
        public bool IsHelp { get; set; }
        public bool Read { get; set; }
        public bool Write { get; set; }
        public bool Verify { get; set; }
        public bool ListCANDevices { get; set; }
        public bool UseSalsa20 { get; set; }

        public bool IsChecksumHeaderWrite { get; set; }

        public bool ReconfigureFPGA { get; set; }
        public bool ClearDTCs { get; set; }
        public bool ReadErrorLog { get; set; }

        /// <summary>
        /// -1 means no termination request. A value of 1 turns termination on, and any other value
        /// turns it off. Execute treats this as the whole command only when argCount is 2;
        /// otherwise termination is applied before the main action.
        /// </summary>
        public int BusTermination { get; set; }

        public bool EnterBootloader { get; set; }

        /// <summary>
        /// Checked only after no action flag has matched. When true, Execute returns true without
        /// printing usage.
        /// </summary>
        public bool Exit { get; set; } = false;

        public Phaser_Types.ext Extension { get; set; }
        public int Address { get; set; }
        public int Count { get; set; }
        public int ElementSize { get; set; }
        /// <summary>
        /// Space-separated hex bytes for DoDownload, such as "0x01 0x02". Each token is converted
        /// separately.
        /// </summary>
        public string Data { get; set; }
        public bool Download { get; set; }
        public bool Upload { get; set; }
        public bool QuickFeatures { get; set; }
        public bool QuickFeaturesErrors { get; set; }
        public bool BluetoothList { get; set; }
        public string BluetoothName { get; set; }
       
		/// <summary>
		/// Copied onto each Bluetooth device object before it lists or discovers devices.
		/// </summary>
		public string BTPrefix { get; set; }
		/// <summary>
		/// Passed unchanged to every PhaserBootloader this class creates.
		/// </summary>
		public bool CALBLModeOff { get; set; }

        /// <summary>
        /// When no action matched, any value other than the empty string makes Execute return true.
        /// Null also counts, because null != "" is true.
        /// </summary>
        public string CommandString { get; set; }

        /// <summary>
        /// argCount only decides whether bus termination runs on its own. Inside the device branch,
        /// a false result also prints the short usage text. Only one action runs per call, chosen
        /// by the order of the checks below.
        /// </summary>
        public async Task<bool> Execute(int argCount)
        {
            var result = false;
            // Bluetooth listing runs before any device is opened, so it needs no device path or
            // address.
            if (this.BluetoothList)
				result = DoListBTDevicePaths();
			else
			{
				// Reading ValidDevice may open and initialize the device here. On failure it
				// prints the reason and yields null.
				var canDevice = ValidDevice;
				try
				{
					if (canDevice != null)
					{
						// Quick-features mode takes over the whole run, and every other action
						// flag is ignored.
						if (this.QuickFeatures || this.QuickFeaturesErrors)
						{
							result = await DoQuickFeatures();
						}
						else
						{
							// These actions run without pinging the bootloader first. Bus
							// termination counts as standalone only when argCount is exactly 2;
							// otherwise it is applied in the else branch and a main action
							// follows.
							if ((this.ListCANDevices || this.EnterBootloader || this.IsChecksumHeaderWrite) || 
								(this.BusTermination != -1 && argCount == 2) )
							{
								// Listing wins over termination, termination over entering the
								// bootloader, and that over the checksum header write.
								if (this.ListCANDevices)
									result = DoListCANDevicePaths();
								else if (this.BusTermination != -1)
									result = DoBusTermination();
								else if (this.EnterBootloader)
									result = DoEnterBootloader();
								else if (this.IsChecksumHeaderWrite)
									result = DoChecksumHeaderWrite();
							}
							else
							{
								// The termination result is discarded here, so the main action
								// still runs if termination failed.
								if (this.BusTermination != -1)
									DoBusTermination();
								var phaserBootloader = new PhaserBootloaderLibrary.PhaserBootloader(canDevice, CALBLModeOff);
								// A successful ping marks the device as connected. A failed ping
								// does not stop the chosen action, which still talks to the
								// device.
								if ( await phaserBootloader.PingDevice())
									canDevice.IsConnected = true;

								// Only the first flag that is set in this chain runs. For example,
								// a read of device info together with the microcontroller flag
								// only reads the info. EEPROM writes get validate = true only when
								// no Bluetooth name is set.
								if (this.ReadDeviceInfo)
									result = await DoReadDeviceInfo();
								else if (this.IsMicrocontroller)
									result = await DoMicrocontroller();
								else if (this.IsFPGA)
									result = await DoFPGA();
								else if (this.IsEEPROM)
									result = await DoEEPROM(string.IsNullOrEmpty(this.BluetoothName));
								else if (this.SerialNumber != 0)
									result = await DoSerialNumber();
								else if (!string.IsNullOrEmpty(this.DeviceType))
									result = await DoDeviceType();
								else if (this.ClearDTCs)
									result = await DoClearDTCs();
								else if (this.Download)
									result = await DoDownload();
								else if (this.Upload)
									result = await DoUpload();
								else if (this.ReadErrorLog)
									result = await DoReadErrorLog();
								else if (IsHelp)
									result = DoHelp();
								else
								{
									// Reached only when no action flag matched. Exit or a
									// non-empty command string counts as success and skips the
									// usage text.
									if (Exit)
										return true;
                                    else if(CommandString != "") {
                                        return true;
                                    }

									// result stays false, so the short usage text is printed right
									// after this.
									Console.WriteLine("Unable to interpret command line paramters.");
								}

								// If the required parameters are not found, display usage.
								if (!result)
									DoHelp(true);
							}
								
						}


					}
					else
					{
						// With no device opened, only the checksum header write can run, because
						// it works purely on files.
						if (this.IsChecksumHeaderWrite)
							result = DoChecksumHeaderWrite(); // offline checksumming doesn't need device.
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
			return result;

        }

        /// <summary>
        /// Prints a message each time it returns false, so every failed check shows up on the
        /// console.
        /// </summary>
        protected bool ValidFilename
        {
            get
            {
                if (string.IsNullOrEmpty(this.Filename))
                {
                    Console.WriteLine("A valid filename is required...");
                    return false;
                }
                else
                    return true;
            }
        }
        /// <summary>
        /// Prints its message only when read. In DoChecksumHeaderWrite, &amp;&amp; skips this read
        /// when the input filename is already missing, so only one message appears.
        /// </summary>
        protected bool ValidOutputFilename
        {
            get
            {
                if (string.IsNullOrEmpty(this.OutputFilename))
                {
                    Console.WriteLine("A valid output filename is required...");
                    return false;
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Returns the cached CANdevice when one is set. Otherwise it opens Bluetooth when
        /// BluetoothName is set, and a USB adapter in all other cases where a path is given.
        /// Failures that are not exceptions print a reason and return null. An exception from
        /// Bluetooth initialization is rethrown.
        /// </summary>
        protected IPCPDevice ValidDevice
        {
            get
            {
                IPCPDevice result = null;
                if (CANdevice == null)
                {
                    // With neither a path nor a Bluetooth name there is nothing to open, so result
                    // stays null.
                    if (string.IsNullOrEmpty(this.CANDevicePath) && string.IsNullOrEmpty(BluetoothName))
                    {
                        Console.WriteLine("A valid USB CAN or Bluetooth device path is required...");
                    }
                    else
                    {
                        // While listing Bluetooth devices nothing is opened, and null comes back.
                        if (BluetoothList) { }
                        else if (!string.IsNullOrEmpty(BluetoothName)) {
                            // A Bluetooth name takes precedence over a USB path when both are
                            // given.
                            CANInterfaces.ICANDevice bluetoothDevice = new WinCANBluetooth();
							result = new PCPDevice();
							result.Mask = this.CANDeviceMask;
							result.TxAddress = this.CANDeviceTxAddress;
							result.RxAddress = this.CANDeviceRxAddress;
							// When the Tx string parses to 0x7E4, both Tx and Rx become 0x001 for
							// the Bluetooth link. In that case the Rx string has no effect.
							if (this.CANDeviceTxAddress == 0x7E4)
							{
								result.TxAddress = 0x001;
								result.RxAddress= 0x001;
							}
							string err = null;
							try
							{
								// .Result blocks this getter until the asynchronous initialization
								// finishes. A failure inside it arrives as an AggregateException,
								// which the catch rethrows.
								err = result.InitializeAsync(BluetoothName, bluetoothDevice, IncludeTextMessage).Result;
							}
							catch (Exception ex)
							{
								throw ex;
							}
							// A null error string means success. Only then is the device given its
							// timeout and cached, so a failed attempt is retried on the next read.
							if (err == null)
							{
								result.Timeout = this.CANDeviceTimeout;
								CANdevice = result;
							}
							else
							{
								Console.WriteLine("Error initializing BT to CAN device: " + err);
								Console.WriteLine("");
								result = null;
							}
						}
						else
                        {
                            // The first adapter family is tried first. The second family is probed
                            // only when the first reports a null or empty device list.
                            List<string> deviceList = UsbCanDevice.GetDeviceList();

                            if (deviceList != null && deviceList.Count > 0)
                            {
                                ICANDevice usbDevice = new UsbCanDevice();

                                result = new PCPDevice();
                                result.Mask = this.CANDeviceMask;
                                result.TxAddress = this.CANDeviceTxAddress;
                                result.RxAddress = this.CANDeviceRxAddress;

                                // Initialize receives the path and the adapter object.
                                // IncludeTextMessage is passed as the callback for messages.
                                string err = result.Initialize(CANDevicePath, usbDevice, IncludeTextMessage);
                                if (err == null)
                                {
                                    // Tx and Rx are assigned again after Initialize, so the
                                    // configured values hold whatever Initialize may have left in
                                    // them.
                                    result.TxAddress = this.CANDeviceTxAddress;
                                    result.RxAddress = this.CANDeviceRxAddress;
                                    result.Timeout = this.CANDeviceTimeout;
                                    CANdevice = result;
                                }
                                else
                                {
                                    Console.WriteLine("Error initializing USB to CAN device: " + err);
                                    Console.WriteLine("");
                                    result = null;
                                }
                            }
                            else
                            {
                                // Set up exactly like the first family, only with the other
                                // adapter type.
                                deviceList = UsbCanPTDevice.GetDeviceList();

                                if (deviceList != null && deviceList.Count > 0)
                                {
                                    ICANDevice usbDevice = new UsbCanPTDevice();

                                    result = new PCPDevice();
                                    result.Mask = this.CANDeviceMask;
                                    result.TxAddress = this.CANDeviceTxAddress;
                                    result.RxAddress = this.CANDeviceRxAddress;

                                    string err = result.Initialize(CANDevicePath, usbDevice, IncludeTextMessage);
                                    if (err == null)
                                    {
                                        result.TxAddress = this.CANDeviceTxAddress;
                                        result.RxAddress = this.CANDeviceRxAddress;
                                        result.Timeout = this.CANDeviceTimeout;
                                        CANdevice = result;
                                    }
                                    else
                                    {
                                        Console.WriteLine("Error initializing USB to CAN device: " + err);
                                        Console.WriteLine("");
                                        result = null;
                                    }
                                }
                                else
                                {
                                    // Neither family has devices, so null is returned, and the
                                    // next ValidDevice read probes both again.
                                    Console.WriteLine("No USB to CAN devices found");
                                    Console.WriteLine("");
                                }
                            }
                        }
                    }



                }
                else
                {
                    result = CANdevice;
                }

                return result;
            }
        }

        /// <summary>
        /// Message callback handed to the device and the bootloader. In both quick-features modes
        /// it drops any message containing the read-timeout text. All other messages are printed in
        /// every mode.
        /// </summary>
        public void IncludeTextMessage(string message)
        {
            if (!this.QuickFeatures && !this.QuickFeaturesErrors)
            {
                Console.WriteLine(message);
            }
            else
            {
                if (message.Contains("CAN read timed out"))
                {
                    // Don't write this one out... too much verbosity.
                }
                else
                    Console.WriteLine(message);
            }
        }
        public bool connected = false;
        private bool btComplete = false;
        /// <summary>
        /// Prints every received frame whose ID is nonzero, until a key is pressed. Frames with ID
        /// 0x241 are answered by rewriting the same Message to ID 0x641 with a fixed eight-byte
        /// payload and writing it back. Returns true whenever it finishes without an exception,
        /// including when no device could be opened.
        /// </summary>
        public async Task<bool> DoQuickFeatures()
        {
            var response = false;
            IPCPDevice canDevice = null;
            try
            {

                // Execute has already read ValidDevice, so this normally returns the cached
                // device.
                canDevice = ValidDevice;
                if (canDevice != null)
                {
                    Message message;

                    while (true)
                    {
                        // A null message, or one with ID 0, counts as nothing received, and the
                        // loop goes on to the key check.
                        message = await canDevice.Read(1000);

                        if (message != null && message.Id != 0)
                        {
                            // Example: ID 0x241 prints as "ID: 0241", and the bytes print as
                            // dash-separated hex pairs such as "02-10-03". The same bytes are also
                            // printed as ASCII text.
                            string textMessage = string.Format("ID: {0:X4} Data: {1} ASCII: {2}", message.Id, BitConverter.ToString(message.Data), System.Text.Encoding.ASCII.GetString(message.Data));
                            Console.WriteLine(textMessage);

                            // Respond to HS Set Diagnostic Mode message to send an HS response
                            if (message.Id == 0x241)
                            {
                                // Build response and send it.
                                message.Id = 0x641;
                            // With QuickFeaturesErrors set and the second data byte equal to 0x3B,
                            // the alternative fixed payload is sent; otherwise the standard one.
                            // Data must hold at least two bytes for this index.
                            if (this.QuickFeaturesErrors && message.Data[1] == 0x3B)
                            {
                                message.Data = new byte[] { 0x02, 0x7F, 0x1A, 0x31, 0x00, 0x00, 0x00, 0x15 };
                            }
                            else
                            {
                                message.Data = new byte[] { 0x06, 0x5A, 0x02, 0x0F, 0x12, 0x0F, 0x12, 0x15 };
                            }
                                // The received Message object itself becomes the reply, with its
                                // Data array replaced rather than edited.
                                canDevice.Write(ref message);
                            }

                        }

                        // KeyAvailable only reports that a key is waiting and does not consume it.
                        // The loop therefore checks once after each read returns.
                        if (Console.KeyAvailable)
                            break;
                    }
                }
                response = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// Works offline. It parses Filename into an image using the microcontroller flash layout,
        /// fills its application header, and saves the result to OutputFilename. A parse failure
        /// returns false and creates no output file. A missing input file makes FileMode.Open throw
        /// instead of returning false.
        /// </summary>
        public bool DoChecksumHeaderWrite()
        {
            var response = false;
            if (this.ValidFilename && this.ValidOutputFilename)
            {
                var flash = new XMCFlash();
                var image = new Image(flash, 0);
                var parsed = false;

                using (FileStream fs = new FileStream(this.Filename, FileMode.Open))
                using (StreamReader sr = new StreamReader(fs))
                {
                    parsed = image.Parse(sr);
                    if (parsed)
                    {
                        image.FillAppHeader();
                        using (FileStream wfs = new FileStream(this.OutputFilename, FileMode.Create))
                        {
                            // The returned value comes from SaveToFile. The confirmation lines are
                            // printed after it either way.
                            response = image.SaveToFile(wfs, false, 8);
                            Console.WriteLine(this.Filename + " checksumed and header written to " + this.OutputFilename + ".");
                            Console.WriteLine("");
                        }
                    }
                }
            }
            return response;
        }

		/// <summary>
		/// Returns true whether or not any device was found. Joining an empty list gives an empty
		/// string, which selects the "none found" message. The device object is released after
		/// listing.
		/// </summary>
		public bool DoListBTDevicePaths()
		{
			var device = new WindBluetoothDeviceLibrary.WinCANBluetooth();
			device.BTPrefix = this.BTPrefix;
			var deviceList = device.GetDeviceList();

			// Put them all in a single string to list out.

			string all = String.Join(Environment.NewLine, deviceList);

			if (all != null && !string.IsNullOrEmpty(all))
				Console.WriteLine(all);
			else
				Console.WriteLine("No Bluetooth devices were found.");
			device.Release();
			return true;
		}
		/// <summary>
		/// Discovers devices, connects to BluetoothName, then disconnects and closes at once.
		/// Returns true without checking the outcome of any step.
		/// </summary>
		public bool DoConnectBTDevice()
		{
			var device = new WindBluetoothDeviceLibrary.WinCANBluetooth();
			device.BTPrefix = this.BTPrefix;
			device.DiscoverDevices();
			device.Connect(this.BluetoothName);
			device.DisconnectFromDevice();
			device.Close();			
			return true;
		}

		/// <summary>
		/// Queries both USB adapter families and prints the first family's paths first. Returns
		/// true whether or not any device was found.
		/// </summary>
		public bool DoListCANDevicePaths()
        {
            var deviceList = UsbCanDevice.GetDeviceList();
            var deviceList2 = UsbCanPTDevice.GetDeviceList();
            if (deviceList.Count + deviceList2.Count > 0)
            {
                foreach (var s in deviceList)
                    Console.WriteLine("Device Path: " + s);
                foreach (var s in deviceList2)
                    Console.WriteLine("Device Path: " + s);
            }
            else
                Console.WriteLine("No devices found");

            return true;
        }

        /// <summary>
        /// Prints only the first element of the firmware, FPGA and calibration version collections.
        /// Returns false when there is no device or the device returns no information.
        /// </summary>
        public async Task<bool> DoReadDeviceInfo()
        {
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
            {
                PCPDeviceInfo deviceInfo = await canDevice.GetDeviceInformation();

                if (deviceInfo != null)
                {
                    Console.WriteLine("Device Information:");
                    Console.WriteLine("");
                    Console.WriteLine(string.Format("Serial Number: {0}", deviceInfo.SerialNumber));
                    Console.WriteLine(string.Format("Hardware Version: {0}", deviceInfo.HardwareVersion));
                    Console.WriteLine(string.Format("Bootloader Version: {0}", deviceInfo.BootloaderVersion));
                    Console.WriteLine(string.Format("Firmware Version: {0}", deviceInfo.FirmwareVersion[0]));
                    Console.WriteLine(string.Format("FPGA Version: {0}", deviceInfo.FPGAVersion[0]));
                    Console.WriteLine(string.Format("FPGA Type: {0}", deviceInfo.FPGAType));
                    Console.WriteLine(string.Format("Calibration Version: {0}", deviceInfo.CalibrationVersion[0]));
                    Console.WriteLine("Device Type: " + deviceInfo.Type);
                    Console.WriteLine("");
                    result = true;
                }
                else
                {
                    Console.WriteLine("Device information not available.");
                    Console.WriteLine("");
                }
            }


            return result;

        }

        /// <summary>
        /// Uploads the target memory from the device into an image through the bootloader, then
        /// saves it to Filename. The file is created only after a successful upload, so a failed
        /// upload leaves any existing file untouched. A successful one overwrites it.
        /// </summary>
        protected async Task<bool> DoRead(IFlash flash)
        {
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
            {
                var image = new Image(flash, flash.FlashType);

                var phaserBootloader = new PhaserBootloaderLibrary.PhaserBootloader(canDevice, CALBLModeOff);

                if (await phaserBootloader.Upload(image))
                {
                    using (FileStream fs = new FileStream(this.Filename, FileMode.Create, FileAccess.Write))
                    {
                        image.SaveToFile(fs, true, 16);
                        fs.Close();
                        result = true;
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// Parses Filename and fills the application header, then routes by FlashType. 'E' goes to
        /// ProgramEEProm, the only call that gets validate. 'F' goes to ProgramFPGA, optionally
        /// followed by ResetFPGA. Every other type goes to Program. Verify is passed to all three.
        /// A parse failure returns false before any bootloader is created.
        /// </summary>
        protected async Task<bool> DoWrite(IFlash flash, bool validate)
        {
            var result = false;
            var canDevice = ValidDevice;
            if (canDevice != null)
            {
                var image = new Image(flash, flash.FlashType);
                var parsed = false;

                using (FileStream fs = new FileStream(this.Filename, FileMode.Open))
                using (StreamReader sr = new StreamReader(fs))
                {
                    parsed = image.Parse(sr);

                    if (parsed)
                    {
                        image.FillAppHeader();
                        var phaserBootloader = new PhaserBootloaderLibrary.PhaserBootloader(canDevice, CALBLModeOff);

                        if (flash.FlashType == 'E')
                        {
                            if (await phaserBootloader.ProgramEEProm(image, this.Verify, false, null, IncludeTextMessage, false, validate, 0))
                                result = true;
                        }
                        else if (flash.FlashType == 'F')
                        {
                            if (await phaserBootloader.ProgramFPGA(image, this.Verify, this.UseSalsa20, null, null, 0))
                            {
                                // The result of ResetFPGA is not checked. Success has already been
                                // decided by ProgramFPGA.
                                if (this.ReconfigureFPGA)
                                {
                                    await phaserBootloader.ResetFPGA();
                                }
                                result = true;
                            }
                        }
                        else
                        {
                            if (await phaserBootloader.Program(image, this.Verify, this.UseSalsa20, null, null, true, 0))
                            {
                                result = true;
                            }
                        }
                    }
                }

            }


            return result;



        }

        /// <summary>
        /// Read wins over Write when both are set. With neither set the result is false, and
        /// Execute then prints the usage text.
        /// </summary>
        public async Task<bool> DoMicrocontroller()
        {
            var result = false;
            if (this.ValidFilename)
            {
                if (this.Read)
                    return await DoRead(new XMCFlash());
                else if (this.Write)
                    return await DoWrite(new XMCFlash(), false);
            }
            return result;
        }
        /// <summary>
        /// An AccessViolationException from the read or the write is caught and reported, giving
        /// false. Because the awaits sit inside the try, asynchronous failures are caught too.
        /// Other exceptions propagate to Execute.
        /// </summary>
        public async Task<bool> DoFPGA()
        {
            var result = false;
            if (this.ValidFilename)
            {
                try
                {
                    if (this.Read)
                        return await DoRead(new AlteraFPGAFlash(this.Is4KFPGA ? AlteraFPGAFlash.FlashSize._4KFPGASize :
                                                             this.Is8KFPGA ? AlteraFPGAFlash.FlashSize._8KFPGASize :
                                                             this.Is16KFPGA ? AlteraFPGAFlash.FlashSize._16KFPGASize : AlteraFPGAFlash.FlashSize._4KFPGASize)
                                      );
                    else if (this.Write)
                        return await DoWrite(new AlteraFPGAFlash(this.Is4KFPGA ? AlteraFPGAFlash.FlashSize._4KFPGASize :
                                                                this.Is8KFPGA ? AlteraFPGAFlash.FlashSize._8KFPGASize :
                                                                this.Is16KFPGA ? AlteraFPGAFlash.FlashSize._16KFPGASize : AlteraFPGAFlash.FlashSize._4KFPGASize), false);

                }
                catch (AccessViolationException)
                {
                    Console.WriteLine("Error communicating with FPGA. Probably in Bootloader mode.");
                    Console.WriteLine("");
                }
            }
            return result;

        }
        /// <summary>
        /// validate is forwarded only to the write path. Reads ignore it.
        /// </summary>
        public async Task<bool> DoEEPROM(bool validate)
        {
            var result = false;
            if (this.ValidFilename)
            {
                if (this.Read)
                    return await DoRead(new EEPROM());
                else if (this.Write)
                    return await DoWrite(new EEPROM(), validate);
            }
            return result;

        }
        /// <summary>
        /// Returns false without a device. Otherwise it returns the device's own result for the
        /// write.
        /// </summary>
        public async Task<bool> DoSerialNumber()
        {
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
                result = await canDevice.WriteSerialNumber((int)this.SerialNumber);

            return result;

        }
        /// <summary>
        /// The string is passed unchanged. Execute only calls this when DeviceType is neither null
        /// nor empty.
        /// </summary>
        public async Task<bool> DoDeviceType()
        {
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
                result = await canDevice.WriteDeviceType(DeviceType);

            return result;

        }
        public async Task<bool> DoClearDTCs()
        {
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
                result = await canDevice.ClearDTCs();

            return result;

        }

        ////////////////////////////////////////////////////////////////////////
        // For inter operability with Dynamometer.
        public async Task<bool> DoUpload()
        {
            // Reads Count values starting at Address in Extension and prints the result's ToString
            // text through IncludeTextMessage. Returns true whenever a device exists, whatever was
            // read.
            var canDevice = ValidDevice;

            if (canDevice != null)
            {
                this.IncludeTextMessage((await canDevice.UploadIntList(this.Extension, this.Address, this.Count)).ToString());
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Requires Data to be set, because a null Data throws at Split. Example: "0x01 0xFF"
        /// splits into two tokens. Convert.ToInt32 with base 16 accepts the 0x prefix and gives 1
        /// and 255, so the bytes sent are {1, 255}.
        /// </summary>
        public async Task<bool> DoDownload()
        {
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
            {
                // Convert the "0x44 0xWW 0xXX 0xYY 0xZZ" string to bytes.
                string[] splitData = this.Data.Split(' ');
                byte[] dataBytes = new byte[splitData.Length];
                int i = 0;
                foreach (var dataS in splitData)
                {
                    dataBytes[i] = (byte)Convert.ToInt32(dataS, 16);
                    i++;
                }

                result = await canDevice.Download(this.Extension, this.Address, dataBytes, true);
            }

            return result;
        }
        ////////////////////////////////////////////////////////////////////////

        public async Task<bool> DoReadErrorLog()
        {
            // Reads the error log and writes it to Filename as ASCII, overwriting any existing
            // file. An empty log writes no file and returns false, even though
            // ReadandClearErrorLog has already been called.
            var result = false;
            var canDevice = ValidDevice;

            if (canDevice != null)
            {
                var data = await canDevice.ReadandClearErrorLog(null);
                if (data != "")
                {
                    using (FileStream fs = new FileStream(this.Filename, FileMode.Create, FileAccess.Write))
                    {
                        var encoding = new System.Text.ASCIIEncoding();
                        var bytes = encoding.GetBytes(data);
                        // ASCII encoding yields one byte per character, so data.Length equals
                        // bytes.Length here.
                        fs.Write(bytes, 0, data.Length);
                        fs.Close();
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs without pinging the bootloader first. Returns false with a message when the device
        /// reports failure.
        /// </summary>
        public bool DoEnterBootloader()
        {
            bool result = false;
            var device = ValidDevice;
            if (device != null)
            {
                if (device.EnterBootloader())
                {
                    result = true;
                }
                else
                {
                    Console.WriteLine("Enter bootloader failed.");
                    Console.WriteLine("");
                }
            }
            return result;
        }
        /// <summary>
        /// Example: BusTermination 0 sends false to TerminateBus and prints "Bus termination set to
        /// Off". A value of 1 sends true and prints "On".
        /// </summary>
        public bool DoBusTermination()
        {
            bool result = false;
            var device = ValidDevice;
            if (device != null)
            {
                if (device.TerminateBus(this.BusTermination == 1))
                {
                    Console.WriteLine(string.Format("Bus termination set to {0}", this.BusTermination == 1 ? "On" : "Off"));
                    Console.WriteLine("");
                    result = true;
                }
                else
                {
                    Console.WriteLine("Bus termination failed.");
                    Console.WriteLine("");
                }

            }
            return result;

        }

        /// <summary>
        /// After a failed command Execute passes true. That prints only the basic option list and
        /// skips the bootloader, upload and download, Bluetooth and quick-features options as well
        /// as the examples. Always returns true, which Execute uses as the result when help was
        /// requested.
        /// </summary>
        public static bool DoHelp(bool repeatCommands = false)
        {
            Console.WriteLine("");
            Console.WriteLine("Usage: PhaserCommandLine {options}");
            Console.WriteLine("");
            Console.WriteLine("       -i : Read device information (serial number, version, etc)");
            Console.WriteLine("       -u : Target microcontroller");
            Console.WriteLine("       -f : Target FPGA");
            Console.WriteLine("       -e : Target EEPROM");
            Console.WriteLine("       -r : Read target to file");
            Console.WriteLine("       -w : Write target from file");
            Console.WriteLine("       -v : Verify target against file");
            Console.WriteLine("       -4 : 4k FPGA");
            Console.WriteLine("       -8 : 8k FPGA");
            Console.WriteLine("       -6 : 16k FPGA");
            Console.WriteLine("       -x : Reconfigure FPGA (if supported)");
            Console.WriteLine("       -z : Use Salsa20 Encryption in Program: true or false (default true)");
            Console.WriteLine("       -l : List USB - CAN device paths");
            Console.WriteLine("       -p : Path to USB - CAN device to use (default -p 'UsbCanDevice 1')");
            Console.WriteLine("       -m : CAN Mask                        (default -m 0x7FF )");
            Console.WriteLine("       -a : CAN Tx Address                  (default -a 0x7E4 )");
            Console.WriteLine("       -b : CAN Rx Address                  (default -b 0x7EC )");
            Console.WriteLine("       -t : CAN Timeout                     (default -t 6000 )");
            Console.WriteLine("       -n : Filename                        (i.e. -n Firmware.txt )");
            Console.WriteLine("       -o : Output Filename                 (i.e. -o ChecksumedFirmware.txt )");
            Console.WriteLine("       -c : Checksum Header Write");
            Console.WriteLine("       -s : Write Device Serial Number");
            Console.WriteLine("       -d : Write Device Sku (numeric 32 bit unsigned int)");
            Console.WriteLine("       -y : Clear DTCs if supported");
            Console.WriteLine("       -g : Read Error Log");
            Console.WriteLine("       -z : Use Salsa20");
            Console.WriteLine("       -y : Clear DTCs");

            if (!repeatCommands)
            {
                Console.WriteLine("       -j : Enter Bootloader (running out of letters)");

                Console.WriteLine("");
                Console.WriteLine("       -% : Extension");
                Console.WriteLine("       -# : Address");
                Console.WriteLine("       -& : Byte Count");
                Console.WriteLine("       -q : Message Data                     \"0x01 0x02 0x03 0x04\"");
                Console.WriteLine("       --bluetoothlist : Gets a list of bluetooth devices that start with BRITETOR or given prefix");
                Console.WriteLine("       --bluetoothname : Connects to Bluetooth device specified");
                Console.WriteLine("       --btprefix : Device Name prefix such as 'BRITETOR'");
                Console.WriteLine("");
                Console.WriteLine("       --quickfeatures : simulate responses for quick features and log debug info.");
                Console.WriteLine("");
                Console.WriteLine("Examples:");
                Console.WriteLine("");
                Console.WriteLine("       -l - List all USB to CAN device paths");
                Console.WriteLine("");
                Console.WriteLine("       -c -n orig.txt -o dest.txt - Checksum orig.txt and write dest.txt");
                Console.WriteLine("");
                Console.WriteLine("       -uw -n test.txt -p 'UsbCanDevice 1' -m 0x7FF -a 0x7E4 -b 0x7EC -t 5000");
                Console.WriteLine("");
                Console.WriteLine("                      Write test.txt contents to the Microcontroller");
                Console.WriteLine("                      using CAN mask 0x7FF, tx address 0x7E4, rx address 0x7EC");
                Console.WriteLine("                      and timeout 5000 milliseconds");
                Console.WriteLine("");
                Console.WriteLine("       -fr8 -n fpga.txt -p 'UsbCanDevice 1'");
                Console.WriteLine("");
                Console.WriteLine("                      Read the FPGA to fpga.txt using 8k FPGA part");
                Console.WriteLine("");
                Console.WriteLine("       -s 123456789 -p usbcanpath");
                Console.WriteLine("");
                Console.WriteLine("                      Write serial number 123456789 to the device");
                Console.WriteLine("");
                Console.WriteLine("       -d 32451");
                Console.WriteLine("");
                Console.WriteLine("                      Write device Sku 32451 to the device");
                Console.WriteLine("");
                Console.WriteLine("       -g -n ErrorLog.txt");
                Console.WriteLine("");
                Console.WriteLine("                      Read device error log to ErrorLog.txt");
                Console.WriteLine("");
            }
            return true;
        }

    }
}
