// Replacement for the XBee library (Kveer.XBeeApi): the local radio in API mode. It reads API
// frames from its link, answers AT commands and transmit requests by frame id, and hands received
// packets to its data listeners.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kveer.XBeeApi.Connection;
using Kveer.XBeeApi.Exceptions;
using Kveer.XBeeApi.listeners;
using Kveer.XBeeApi.Models;
using Kveer.XBeeApi.Packet.Common;

namespace Kveer.XBeeApi
{
    public class XBeeDevice
    {
        private const byte AT_COMMAND = 0x08;
        private const byte AT_COMMAND_RESPONSE = 0x88;
        private const byte TRANSMIT_STATUS = 0x8B;
        private const byte RECEIVE_PACKET = 0x90;

        private static int lastDeviceId;

        private readonly IConnectionInterface connection;
        private readonly List<IDataReceiveListener> dataListeners = new List<IDataReceiveListener>();
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]>> pendingResponses = new ConcurrentDictionary<byte, TaskCompletionSource<byte[]>>();
        private readonly ApiFrameReader frameReader;
        private readonly object writeLock = new object();
        private CancellationTokenSource readerCancellation;
        private XBee64BitAddress address64;
        private byte frameId;
        private long bytesInWindow;
        private DateTime windowStart = DateTime.UtcNow;

        public XBeeDevice(IConnectionInterface connection, OperatingMode operatingMode)
        {
            this.connection = connection;
            OperatingMode = operatingMode;
            frameReader = new ApiFrameReader(operatingMode == OperatingMode.ApiOperatingModeWithEscapeCharacters);
            DeviceId = Interlocked.Increment(ref lastDeviceId);
        }

        /// <summary>
        /// Process-unique, never 0.
        /// </summary>
        public int DeviceId { get; }

        public OperatingMode OperatingMode { get; }

        /// <summary>
        /// How long an AT command or a transmit waits for its answer, in milliseconds.
        /// </summary>
        public int ReceiveTimeout { get; set; } = 2000;

        public bool IsOpen => readerCancellation != null && connection.IsOpen;

        /// <summary>
        /// Bytes read from the link over the last whole second.
        /// </summary>
        public double RawReceivedBytesPerSecond { get; private set; }

        /// <summary>
        /// Opens the link and reads the radio's 64-bit address (SH, SL); throws XBeeException when
        /// the radio does not answer.
        /// </summary>
        public void Open()
        {
            connection.Open();
            readerCancellation = new CancellationTokenSource();
            var token = readerCancellation.Token;
            Task.Factory.StartNew(() => ReadFrames(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            var high = GetParameter("SH");
            var low = GetParameter("SL");
            if (high == null || low == null)
            {
                Close();
                throw new XBeeException("The radio did not answer.");
            }
            address64 = new XBee64BitAddress(high.Concat(low).ToArray());
        }

        public void Close()
        {
            readerCancellation?.Cancel();
            readerCancellation = null;
            connection.Close();
        }

        public XBee64BitAddress Get64BitAddress() => address64;

        public void AddDataListener(IDataReceiveListener listener)
        {
            lock (dataListeners)
            {
                if (!dataListeners.Contains(listener)) dataListeners.Add(listener);
            }
        }

        public void RemoveDataListener(IDataReceiveListener listener)
        {
            lock (dataListeners)
            {
                dataListeners.Remove(listener);
            }
        }

        /// <summary>
        /// 1 to 255; 0 would ask the radio for no answer.
        /// </summary>
        public byte GetNextFrameId()
        {
            lock (writeLock)
            {
                frameId = (byte)(frameId == 255 ? 1 : frameId + 1);
                return frameId;
            }
        }

        /// <summary>
        /// The parameter's value, or null when the radio refuses or does not answer.
        /// </summary>
        public byte[] GetParameter(string parameter)
        {
            // In this stub a refused or unanswered command gives null, whereas the XBee library
            // throws a timeout or AT command exception instead of returning a value.
            var response = SendAtCommand(parameter, new byte[0]);
            return response != null && response.Status == AtCommandStatus.Ok ? response.Value : null;
        }

        public AtCommandResponse SetParameter(string parameter, byte[] value)
        {
            return SendAtCommand(parameter, value) ?? throw new XBeeException("No answer to AT " + parameter + ".");
        }

        /// <summary>
        /// Sends the packet and waits for its transmit status without holding a thread; true when
        /// the remote radio took it.
        /// </summary>
        public async Task<bool> SendPacketAsync(TransmitPacket packet)
        {
            var answer = Send(packet.FrameId, packet.GetFrameData());
            try
            {
                var status = answer != null && await Task.WhenAny(answer.Task, Task.Delay(ReceiveTimeout)) == answer.Task ? answer.Task.Result : null;
                return status != null && status[5] == 0;
            }
            finally
            {
                pendingResponses.TryRemove(packet.FrameId, out _);
            }
        }

        private AtCommandResponse SendAtCommand(string parameter, byte[] value)
        {
            var id = GetNextFrameId();
            var frame = new[] { AT_COMMAND, id }.Concat(Encoding.ASCII.GetBytes(parameter)).Concat(value).ToArray();
            var response = Request(id, frame);
            return response == null ? null : new AtCommandResponse((AtCommandStatus)response[4], response.Skip(5).ToArray());
        }

        private byte[] Request(byte id, byte[] frameData)
        {
            var answer = Send(id, frameData);
            try
            {
                return answer != null && answer.Task.Wait(ReceiveTimeout) ? answer.Task.Result : null;
            }
            finally
            {
                pendingResponses.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Writes the frame and gives what its answer will complete; null when the link failed.
        /// </summary>
        private TaskCompletionSource<byte[]> Send(byte id, byte[] frameData)
        {
            var answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            pendingResponses[id] = answer;
            try
            {
                lock (writeLock)
                {
                    connection.WriteData(frameReader.Encode(frameData));
                }
                return answer;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private void ReadFrames(CancellationToken token)
        {
            var buffer = new byte[512];
            while (!token.IsCancellationRequested)
            {
                int count;
                try
                {
                    count = connection.ReadData(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    count = 0;
                }
                CountReceivedBytes(count);
                if (count == 0)
                {
                    token.WaitHandle.WaitOne(2);
                    continue;
                }
                foreach (var frame in frameReader.Read(buffer, count))
                {
                    OnFrame(frame);
                }
            }
        }

        private void CountReceivedBytes(int count)
        {
            bytesInWindow += count;
            var elapsed = DateTime.UtcNow - windowStart;
            if (elapsed.TotalSeconds >= 1)
            {
                RawReceivedBytesPerSecond = Math.Round(bytesInWindow / elapsed.TotalSeconds);
                bytesInWindow = 0;
                windowStart = DateTime.UtcNow;
            }
        }

        private void OnFrame(byte[] frame)
        {
            // Only AT command responses, transmit statuses and 0x90 receive packets are acted on,
            // each only when long enough for the bytes read below. A frame of any other API type,
            // such as a modem status or an explicit receive indicator, is silently dropped here,
            // while the XBee library parses those types too and reports them to its listeners.
            switch (frame[0])
            {
                case AT_COMMAND_RESPONSE when frame.Length >= 5:
                case TRANSMIT_STATUS when frame.Length >= 7:
                    if (pendingResponses.TryGetValue(frame[1], out var answer)) answer.TrySetResult(frame);
                    break;
                case RECEIVE_PACKET when frame.Length >= 12:
                    var remote = new RemoteXBeeDevice(this, new XBee64BitAddress(frame.Skip(1).Take(8).ToArray()), new XBee16BitAddress(frame.Skip(9).Take(2).ToArray()));
                    var message = new XBeeMessage(remote, this, frame.Skip(12).ToArray(), (frame[11] & 0x02) != 0);
                    IDataReceiveListener[] listeners;
                    lock (dataListeners)
                    {
                        listeners = dataListeners.ToArray();
                    }
                    foreach (var listener in listeners)
                    {
                        try
                        {
                            listener.DataReceived(message);
                        }
                        catch (Exception)
                        {
                            // A failing listener does not stop delivery to the others.
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// A radio heard through the local one.
    /// </summary>
    public class RemoteXBeeDevice
    {
        private readonly XBee64BitAddress address64;
        private readonly XBee16BitAddress address16;

        public RemoteXBeeDevice(XBeeDevice localDevice, XBee64BitAddress address64, XBee16BitAddress address16)
        {
            this.address64 = address64;
            this.address16 = address16;
        }

        /// <summary>
        /// The low 31 bits of the 64-bit address, so one radio keeps one id.
        /// </summary>
        public int DeviceId => BitConverter.ToInt32(address64.GetValue().Reverse().ToArray(), 0) & 0x7FFFFFFF;

        public XBee64BitAddress Get64BitAddress() => address64;

        public XBee16BitAddress Get16BitAddress() => address16;
    }

    public enum AtCommandStatus
    {
        Ok = 0,
        Error = 1,
        InvalidCommand = 2,
        InvalidParameter = 3
    }

    public class AtCommandResponse
    {
        public AtCommandResponse(AtCommandStatus status, byte[] value)
        {
            Status = status;
            Value = value;
        }

        public AtCommandStatus Status { get; }

        internal byte[] Value { get; }
    }
}

namespace Kveer.XBeeApi.Packet.Common
{
    using System.Linq;
    using Kveer.XBeeApi.Models;

    /// <summary>
    /// Transmit request (API frame 0x10). The data is copied when the packet is built.
    /// </summary>
    public class TransmitPacket
    {
        private readonly byte[] frameData;

        public TransmitPacket(byte frameId, XBee64BitAddress destAddress64, XBee16BitAddress destAddress16, byte broadcastRadius, byte transmitOptions, byte[] rfData)
        {
            FrameId = frameId;
            frameData = new byte[] { 0x10, frameId }.Concat(destAddress64.GetValue()).Concat(destAddress16.GetValue())
                .Concat(new[] { broadcastRadius, transmitOptions }).Concat(rfData).ToArray();
        }

        public byte FrameId { get; }

        public byte[] GetFrameData() => frameData.ToArray();
    }
}
