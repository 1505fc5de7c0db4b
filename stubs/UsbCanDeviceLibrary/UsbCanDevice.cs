// Stand-in for the USB-CAN adapters' driver libraries, which need hardware that these machines
// lack. Each adapter is a node on a CAN bus carried as UDP datagrams on 127.0.0.1, port CANBUS_PORT
// (default 47100), which stubs/SimulatedDevice owns. A datagram is one frame: the Id as a
// little-endian uint32, then the data bytes; an empty datagram joins the bus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CANInterfaces;

namespace UsbCanDeviceLibrary
{
    public abstract class CanBusNode : ICANDevice
    {
        private Socket socket;

        /// <summary>
        /// The names read from the environment variable, ';'-separated.
        /// </summary>
        protected static List<string> Names(string variable, string defaultNames)
        {
            return (Environment.GetEnvironmentVariable(variable) ?? defaultNames).Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        protected abstract List<string> Paths { get; }

        private static readonly EndPoint Bus = new IPEndPoint(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("CANBUS_PORT") ?? "47100"));

        public string Open(string path)
        {
            string result = null;
            if (Paths.Contains(path))
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                socket.SendTo(new byte[0], Bus);
            }
            else
                result = "no device named '" + path + "'";
            return result;
        }

        public Message Read(int timeoutMs)
        {
            Message result = null;
            var buffer = new byte[12];
            if (socket.Poll(timeoutMs * 1000, SelectMode.SelectRead))
            {
                var length = socket.Receive(buffer);
                result = new Message { Id = BitConverter.ToUInt32(buffer, 0), Data = buffer[4..length] };
            }
            return result;
        }

        public bool Write(Message message)
        {
            socket.SendTo(BitConverter.GetBytes(message.Id).Concat(message.Data).ToArray(), Bus);
            return true;
        }

        public void Close()
        {
            socket?.Close();
            socket = null;
        }
    }

    public class UsbCanDevice : CanBusNode
    {
        /// <summary>
        /// The adapters named in USBCAN_DEVICES (default "UsbCanDevice 1").
        /// </summary>
        public static List<string> GetDeviceList()
        {
            return Names("USBCAN_DEVICES", "UsbCanDevice 1");
        }

        protected override List<string> Paths => GetDeviceList();
    }

    public class UsbCanPTDevice : CanBusNode
    {
        /// <summary>
        /// The adapters named in USBCANPT_DEVICES (default none).
        /// </summary>
        public static List<string> GetDeviceList()
        {
            return Names("USBCANPT_DEVICES", "");
        }

        protected override List<string> Paths => GetDeviceList();
    }
}
