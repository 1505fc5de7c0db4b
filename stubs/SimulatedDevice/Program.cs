// Stand-in for the controller board, which these machines lack. It owns the CAN bus of the
// adapters' stand-ins (UDP on 127.0.0.1, port CANBUS_PORT, default 47100): an empty datagram
// joins a node to the bus, a request to 0x7E4 is answered on 0x7EC and one to 0x001 (the Bluetooth
// bridge) on 0x001, both to the sender, and any other frame is relayed to every other node. It
// answers the wire protocol of shared/DESIGN.md from its own memory, which it keeps until it is
// stopped; each refused request adds a line to the error log and its status to the DTCs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

const int Info = 4, ErrorLog = 5, Dtc = 6, Control = 7;
var port = int.Parse(Environment.GetEnvironmentVariable("CANBUS_PORT") ?? "47100");
// RAM, Flash, FPGA, EEPROM, Info, ErrorLog, DTC, Control
var memory = new[] { 256, 0x10000, 0x20000, 0x1000, 20, 1024, 32, 4 }.Select(size => new byte[size]).ToArray();
foreach (var space in new[] { 1, 2, 3 })
    Array.Fill(memory[space], (byte)0xFF);
BitConverter.GetBytes(1000).CopyTo(memory[Info], 0);
memory[Info][8] = memory[Info][9] = memory[Info][10] = memory[Info][12] = memory[Info][14] = 1;
memory[Info][16] = 8;

var nodes = new HashSet<EndPoint>();
int mtaSpace = 0, mta = 0;
Salsa20Engine decryption = null;

using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
Console.WriteLine("Simulated device on the CAN bus at 127.0.0.1:" + port);

var buffer = new byte[64];
while (true)
{
    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
    var length = socket.ReceiveFrom(buffer, ref sender);
    var id = length >= 4 ? BitConverter.ToUInt32(buffer, 0) : 0;
    if (length < 4)
        nodes.Add(sender);
    else if (id != 0x7E4 && id != 0x001)
    {
        foreach (var node in nodes.Where(node => !node.Equals(sender)))
            socket.SendTo(buffer, length, SocketFlags.None, node);
    }
    else
    {
        var request = new byte[8];
        Array.Copy(buffer, 4, request, 0, Math.Min(8, length - 4));
        var response = new byte[12];
        BitConverter.GetBytes(id == 0x7E4 ? 0x7ECu : 0x001u).CopyTo(response, 0);
        response[4] = 0xFF;
        response[5] = Answer(request, response);
        response[6] = request[1];
        if (response[5] != 0)
            Refused(request[0], response[5]);
        socket.SendTo(response, sender);
    }
}

// Carries out a request and returns its status; the data d0 .. d4 go to response[7 ..].
byte Answer(byte[] request, byte[] response)
{
    var size = memory[mtaSpace].Length;
    var count = request[2];
    switch (request[0])
    {
        case 0x01: // CONNECT
            memory[Control][3] = request[2];
            return 0;
        case 0x02: // SET_MTA
            var address = BitConverter.ToInt32(request, 4);
            if (request[2] >= memory.Length || address < 0 || address > memory[request[2]].Length)
                return 0x32;
            mtaSpace = request[2];
            mta = address;
            decryption = null;
            if (request[3] == 1)
            {
                decryption = new Salsa20Engine();
                var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                decryption.Init(false, new ParametersWithIV(new KeyParameter(key), new byte[8]));
                decryption.ProcessBytes(new byte[address], 0, address, new byte[address], 0);
            }
            return 0;
        case 0x03: // DNLOAD
            if (count < 1 || count > 5 || mta + count > size)
                return 0x32;
            if (decryption != null)
                decryption.ProcessBytes(request, 3, count, request, 3);
            Array.Copy(request, 3, memory[mtaSpace], mta, count);
            mta += count;
            return 0;
        case 0x04: // UPLOAD
            if (count < 1 || count > 5 || mta + count > size)
                return 0x32;
            Array.Copy(memory[mtaSpace], mta, response, 7, count);
            mta += count;
            return 0;
        case 0x05: // CLEAR_MEMORY
            if (request[2] >= memory.Length)
                return 0x32;
            Array.Fill(memory[request[2]], (byte)(request[2] >= 1 && request[2] <= 3 ? 0xFF : 0x00));
            return 0;
        case 0x06: // BUILD_CHKSUM
            var checksumLength = BitConverter.ToInt32(request, 2);
            if (checksumLength < 0 || mta + checksumLength > size)
                return 0x32;
            var sum = memory[mtaSpace].Skip(mta).Take(checksumLength).Aggregate(0u, (total, b) => total + b);
            BitConverter.GetBytes(sum).CopyTo(response, 7);
            return 0;
        default:
            return 0x30;
    }
}

// Adds a line to the error log, while it has room, and the status to the first free DTC.
void Refused(byte command, byte status)
{
    var line = Encoding.ASCII.GetBytes(string.Format("Request 0x{0:X2} refused with status 0x{1:X2}\n", command, status));
    var end = Array.IndexOf(memory[ErrorLog], (byte)0);
    if (end >= 0 && end + line.Length < memory[ErrorLog].Length)
        line.CopyTo(memory[ErrorLog], end);
    var free = Array.IndexOf(memory[Dtc], (byte)0);
    if (free >= 0)
        memory[Dtc][free] = status;
}
