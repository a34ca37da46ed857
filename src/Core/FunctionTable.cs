/*
 * Measures a method's machine code length from a PE image's exception table, whose 12-byte entries
 * hold little-endian begin, end and unwind offsets sorted by begin. MethodLength binary-searches
 * for the entry that starts exactly at the method and uses RootOf to check that this entry is not
 * chained to another. It then extends the end through each following entry that starts where the
 * last one ended and chains back to the same method. Every read goes through Module, which returns
 * null outside the image, so a bad offset ends the search instead of throwing.
 */
using System.Buffers.Binary;

namespace MoreRewards.Core;

public static class FunctionTable
{
    private const int EntrySize = 12;
    private const int ChainInfo = 0x4;
    private const int HeaderSize = 4;
    private const int Indirect = 0x1;
    private const int MostChainLinks = 32;

    public static int? MethodLength(ReadModule read, int sizeOfImage, ExceptionTable table,
                                    long methodRva)
    {
        var module = new Module(read, sizeOfImage);
        if (table.Rva < 0 || table.Size < 0 ||
            (long)table.Rva + table.Size > sizeOfImage)
        {
            return null; 
        }

        if (Starting(module, table, methodRva) is not { } starting || RootOf(module, starting) != methodRva)
        {
            return null;
        }

        var end = starting.End;
        for (var index = starting.Index + 1; index < table.Size / EntrySize; index++)
        {
            if (EntryAt(module, table, index) is not { } entry || entry.Begin != end ||
                RootOf(module, entry) != methodRva)
            {
                break;
            }

            end = entry.End;
        }

        // Example: a root entry from 0x1000 to 0x1080, followed by an entry from 0x1080 to 0x10C0
        // whose root is 0x1000, gives a length of 0xC0.
        return end - (int)methodRva;
    }

    private static Entry? Starting(Module module, ExceptionTable table, long rva)
    {
        var low   = 0;
        var high  = table.Size / EntrySize - 1;

        while (low <= high)
        {
            var checking = low + (high - low) / 2;
            if (EntryAt(module, table, checking) is not { } entry)
            {
                return null;
            }

            if (entry.Begin == rva)
            {
                return entry;
            }

            if (entry.Begin < rva)
            {
                low = checking + 1;
            }
            else
            {
                high = checking - 1;
            }
        }

        return null;
    }

    private static long? RootOf(Module module, Entry piece)
    {
        var current = piece;

        // The link limit ends chains that loop back on themselves, and the null it returns makes
        // MethodLength give up.
        for (var link = 0; link < MostChainLinks; link++)
        {
            if ((current.Unwind & Indirect) != 0 ||
                module.Read(current.Unwind, HeaderSize) is not { } header)
            {
                return null;
            }

            if ((header[0] >> 3 & ChainInfo) == 0)
            {
                return current.Begin;
            }

            // The code count in header[2] is rounded up to even, and the parent entry follows the
            // codes at Unwind + 4 + codes * 2, so 3 codes put it at Unwind + 12.
            var codes = header[2] + 1 & ~1;
            if (module.Read(current.Unwind + HeaderSize + codes * 2L, EntrySize) is not { } back)
            {
                return null;
            }

            // Index -1 marks an entry read from unwind data rather than from a table slot.
            current = Parse(back, -1);
        }

        return null;
    }

    private static Entry? EntryAt(Module module, ExceptionTable table, int index)
    {
        if (module.Read(table.Rva + index * (long)EntrySize, EntrySize) is not { } bytes)
        {
            return null;
        }

        var entry = Parse(bytes, index);

        // Empty or reversed ranges, and ends past the image, are treated like unreadable entries.
        return entry.Begin < 0 || entry.Begin >= entry.End || entry.End > module.Size
                   ? null 
                   : entry;
    }

    private static Entry Parse(byte[] bytes, int index)
    {
        return new Entry(
            index,
            BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(0)),
            BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)),
            BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8)));
    }

    private readonly record struct Entry(int Index, int Begin, int End, int Unwind);

    private sealed class Module(ReadModule read, int size)
    {
        public int Size { get; } = size;

        public byte[]? Read(long rva, int count)
        {
            return rva < 0 || rva + count > Size ? null : read((int)rva, count);
        }
    }
}
