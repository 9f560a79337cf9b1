using System.Buffers.Binary;

namespace Daltarel.Core.Infra;

/// <summary>XXH64 with seed 0 (System.IO.Hashing), fed in pieces. Fingerprints keep its value.</summary>
public sealed class XxHash64
{
    readonly System.IO.Hashing.XxHash64 _h = new();

    public void Update(byte[] data) => _h.Append(data);

    public ulong Finish() => _h.GetCurrentHashAsUInt64();

    public static ulong Of(byte[] data) => System.IO.Hashing.XxHash64.HashToUInt64(data);
}

/// <summary>CRC-32 (System.IO.Hashing) for grain seeds.</summary>
public static class Crc32
{
    public static uint Of(string s) => System.IO.Hashing.Crc32.HashToUInt32(System.Text.Encoding.UTF8.GetBytes(s));

    /// <summary>The seed of one frame: the process seed and the frame's own seed mixed.</summary>
    public static uint PerFrame(long processSeed, uint frameSeed)
    {
        Span<byte> b = stackalloc byte[12];
        BinaryPrimitives.WriteInt64LittleEndian(b, processSeed);
        BinaryPrimitives.WriteUInt32LittleEndian(b[8..], frameSeed);
        return System.IO.Hashing.Crc32.HashToUInt32(b);
    }
}
