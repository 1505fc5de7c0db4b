// Stand-in for the Bluetooth-CAN bridge libraries, which need a Bluetooth radio and a bridge that
// these machines lack. The bridges found are the names in BLUETOOTH_DEVICES (';'-separated,
// default "BRITETOR 1"); a connected bridge is a node on the UDP loopback bus of the USB-CAN
// adapters' stand-in.
using System.Collections.Generic;
using System.Linq;
using UsbCanDeviceLibrary;

namespace BluetoothCanDeviceLibrary
{
    public class BluetoothCanDevice : CanBusNode
    {
        private List<string> discovered = new List<string>();

        /// <summary>
        /// The start of the bridges' names; null is "BRITETOR".
        /// </summary>
        public string BTPrefix { get; set; }

        public void DiscoverDevices()
        {
            discovered = Names("BLUETOOTH_DEVICES", "BRITETOR 1");
        }

        /// <summary>
        /// The bridges found whose names start with BTPrefix.
        /// </summary>
        public List<string> GetDeviceList()
        {
            DiscoverDevices();
            return discovered.Where(name => name.StartsWith(BTPrefix ?? "BRITETOR")).ToList();
        }

        protected override List<string> Paths => GetDeviceList();

        public string Connect(string name)
        {
            return Open(name);
        }

        public void DisconnectFromDevice()
        {
            Close();
        }

        public void Release()
        {
            Close();
        }
    }
}

namespace WindBluetoothDeviceLibrary
{
    public class WinCANBluetooth : BluetoothCanDeviceLibrary.BluetoothCanDevice
    {
    }
}
