/*
 * Declares enums for interface and stream kinds, and a contract exposing a stream's network
 * address, port and type hint.
 */
using System;

namespace com.ixberel.portable.gcs
{
   public enum InterfaceType
    {
        Serial,
        Ethernet
    }

    public enum StreamTypeHint
    {
        Unknown,
        Data,
        H264,
        MP4
    }

    public interface IMetaDataStream
    {
        INetworkIPAddress IPAddress { get; }
        Int32 Port { get; }
        StreamTypeHint TypeHint { get; }
    }
}
