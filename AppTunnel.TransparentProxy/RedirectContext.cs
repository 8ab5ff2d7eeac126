/*
 * Decodes a fixed 28-byte little-endian WFP redirect context into the original destination
 * endpoint. It checks a magic value and a version, then reads the address family and port and
 * takes a 4-byte or 16-byte address to match the family.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace AppTunnel.TransparentProxy;

internal static class RedirectContext
{
    private const uint Magic = 0x44525441;
    private const ushort Version = 1;
    private const int SerializedSize = 28;

    public static IPEndPoint Parse(ReadOnlySpan<byte> value)
    {
        // Longer input is accepted, and bytes past the first 28 are ignored.
        if (value.Length < SerializedSize) throw new InvalidDataException("WFP redirect context is truncated.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(value) != Magic
            || BinaryPrimitives.ReadUInt16LittleEndian(value[4..]) != Version)
            throw new InvalidDataException("WFP redirect context is not AppTunnel data.");

        // Layout: magic at offset 0, version at 4, family at 6, port at 8 and the address from 12.
        // Bytes 10–11 are not read.
        var family = BinaryPrimitives.ReadUInt16LittleEndian(value[6..]);
        var port = BinaryPrimitives.ReadUInt16LittleEndian(value[8..]);
        return family switch
        {
            (ushort)AddressFamily.InterNetwork => new IPEndPoint(new IPAddress(value.Slice(12, 4)), port),
            (ushort)AddressFamily.InterNetworkV6 => new IPEndPoint(new IPAddress(value.Slice(12, 16)), port),
            _ => throw new InvalidDataException($"Unsupported original address family {family}.")
        };
    }
}
