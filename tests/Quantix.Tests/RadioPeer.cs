using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Kveer.XBeeApi;

namespace Quantix.Tests
{
    /// <summary>
    /// Plays the local XBee radio behind the stand-in USB adapter, whose bulk data comes over TCP:
    /// it speaks escaped API frames, answers AT commands (keeping what is set), acknowledges
    /// transmit requests and sends packets from aircraft.
    /// </summary>
    public sealed class RadioPeer : IDisposable
    {
        public const string Address64 = "0013A20041B2C3D4";

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ApiFrameReader codec = new ApiFrameReader(true);
        private Stream stream;

        public RadioPeer()
        {
            Parameters["SH"] = Convert.FromHexString(Address64.Substring(0, 8));
            Parameters["SL"] = Convert.FromHexString(Address64.Substring(8));
            Parameters["DB"] = new byte[] { 0x41 };
            listener.Start();
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ConcurrentDictionary<string, byte[]> Parameters { get; } = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// AT commands in the order they came.
        /// </summary>
        public BlockingCollection<string> AtCommands { get; } = new BlockingCollection<string>();

        /// <summary>
        /// Destination and data of each transmit request.
        /// </summary>
        public BlockingCollection<(string Address64, byte[] Data)> Transmitted { get; } = new BlockingCollection<(string, byte[])>();

        /// <summary>
        /// A packet from an aircraft's radio arrives at the local one.
        /// </summary>
        public void Receive(string remote64, byte[] data)
        {
            Write(new byte[] { 0x90 }.Concat(Convert.FromHexString(remote64)).Concat(new byte[] { 0xFF, 0xFE, 0x01 }).Concat(data).ToArray());
        }

        /// <summary>
        /// An aircraft's message: its header (FE F7, version 0, destination, vehicle type, the
        /// message id low byte first), then the body.
        /// </summary>
        /// <summary>
        /// The next operator command sent to the aircraft; -1 when nothing is sent for 5 s.
        /// </summary>
        public int NextCommandTo(string address)
        {
            while (Transmitted.TryTake(out var sent, 5000))
            {
                // Operator commands: header FE F7 00 01 01 02 01, then the command.
                if (sent.Address64 == address && sent.Data.Length > 7 && sent.Data[5] == 0x02) return sent.Data[7];
            }
            return -1;
        }

        public static byte[] Message(int id, params byte[] body)
        {
            return new byte[] { 0xFE, 0xF7, 0x00, 0x01, 0x00, (byte)id, (byte)(id >> 8) }.Concat(body).ToArray();
        }

        /// <summary>
        /// A heartbeat with the 42-byte body of a vehicle that sends no RSSI: bound address, name,
        /// state (on the ground), picture index, flight times, waypoint, Wi-Fi address.
        /// </summary>
        public static byte[] Heartbeat(string name, uint boundTo)
        {
            var body = new byte[42];
            BitConverter.GetBytes(boundTo).CopyTo(body, 0);
            Encoding.ASCII.GetBytes(name).CopyTo(body, 4);
            body[24] = 0x11;
            body[25] = 7;
            new byte[] { 0xAA, 0xBB, 0xCC, 0x01, 0x02, 0x03 }.CopyTo(body, 33);
            return Message(0x0201, body);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        stream = client.GetStream();
                        var received = new byte[512];
                        int count;
                        while ((count = stream.Read(received, 0, received.Length)) > 0)
                        {
                            foreach (var frame in codec.Read(received, count))
                            {
                                Answer(frame);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Answer(byte[] frame)
        {
            if (frame[0] == 0x08)
            {
                var command = Encoding.ASCII.GetString(frame, 2, 2);
                if (frame.Length > 4) Parameters[command] = frame.Skip(4).ToArray();
                AtCommands.Add(command);
                var value = frame.Length == 4 && Parameters.TryGetValue(command, out var stored) ? stored : new byte[0];
                Write(new byte[] { 0x88, frame[1], frame[2], frame[3], 0 }.Concat(value).ToArray());
            }
            else if (frame[0] == 0x10)
            {
                Transmitted.Add((Convert.ToHexString(frame, 2, 8), frame.Skip(14).ToArray()));
                Write(new byte[] { 0x8B, frame[1], 0xFF, 0xFE, 0, 0, 0 });
            }
        }

        private void Write(byte[] frameData)
        {
            lock (listener)
            {
                stream.Write(codec.Encode(frameData));
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
