/*
 * Holds an IPv4-style address as four separate bytes, built from dotted decimal text or from four
 * octets, and gives it back as dotted text or a byte array. Both constructors hand an array to
 * ConstructFromBytes, which copies its first four entries into the fields.
 */
using System;
using System.Linq;

namespace com.ixberel.portable.sockets
{
    public class AVNetworkIPAddress : INetworkIPAddress
    {
        private byte firstOctet;
        private byte secondOctet;
        private byte thirdOctet;
        private byte fourthOctet;

        public AVNetworkIPAddress(string addressAsString)
        {
            if (addressAsString == null)
            {
                ConstructFromBytes(new byte[4]);
                return;
            }

            ConstructFromBytes(
                addressAsString.Split('.')
                    .Select(s => Convert.ToByte(s, 10))
                    .ToArray()
            );
        }

        public AVNetworkIPAddress(byte firstOctet, byte secondOctet, byte thirdOctet, byte fourthOctet)
        {
            ConstructFromBytes(new[] {firstOctet, secondOctet, thirdOctet, fourthOctet});
        }

        private void ConstructFromBytes(byte[] addressBytes)
        {
            firstOctet = addressBytes[0];
            secondOctet = addressBytes[1];
            thirdOctet = addressBytes[2];
            fourthOctet = addressBytes[3];
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", firstOctet, secondOctet, thirdOctet, fourthOctet);
        }

        public byte[] GetAddressBytes()
        {
            // A new array is built on each call, so callers can change it without touching the
            // stored octets.
            return new[] { firstOctet, secondOctet, thirdOctet, fourthOctet };
        }
    }
}
