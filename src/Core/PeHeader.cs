/*
 * Reads a module's first page as PE bytes to find its image size and its exception directory. Both
 * readers share OptionalHeader, which checks the MZ and PE\0\0 signatures and that the page holds
 * enough bytes past the optional header's start. A failed check gives null instead of an
 * exception.
 */
using System;
using System.Buffers.Binary;

namespace MoreRewards.Core;

/// A module's exception directory: where it starts and how many bytes it spans.
public readonly record struct ExceptionTable(int Rva, int Size);

public static class PeHeader
{
    public const int PageSize = 4096;

    private const int PeOffsetAt = 0x3C;
    private const int OptionalHeaderAfterPe = 24;
    private const int SizeOfImageAt = 56;
    private const ushort Pe32Plus = 0x20B;
    private const int DirectoryCountAt = 108;
    private const int ExceptionDirectory = 3;
    private const int DirectoriesAt = 112;

    public static int? SizeOfImage(byte[] firstPage)
    {
        // Passing PeOffsetAt as the byte count covers the four-byte read at SizeOfImageAt, since
        // 56 + 4 = 60. A size that is zero or negative gives null.
        if (OptionalHeader(firstPage, PeOffsetAt) is not { } headerAt) return null;

        int size = BitConverter.ToInt32(firstPage, headerAt + SizeOfImageAt);
        return size > 0 ? size : null;
    }

    public static ExceptionTable? ExceptionTableOf(byte[] firstPage)
    {
        // This is 112 + 3 * 8 = 136. The check below asks for 144 bytes, which covers both the
        // four-byte address at 136 and the four-byte size at 140.
        const int DirectoryAt = DirectoriesAt + ExceptionDirectory * 8;

        if (OptionalHeader(firstPage, DirectoryAt + 8) is not { } optional) return null;

        // Only a PE32+ optional header is accepted, because the directory offsets used here fit
        // that layout.
        if (BinaryPrimitives.ReadUInt16LittleEndian(firstPage.AsSpan(optional)) != Pe32Plus) return null;
        // The header must declare more than three directories, or the exception entry at index 3
        // does not exist.
        if (BinaryPrimitives.ReadUInt32LittleEndian(firstPage.AsSpan(optional + DirectoryCountAt)) <= ExceptionDirectory) return null;

        int rva = BinaryPrimitives.ReadInt32LittleEndian(firstPage.AsSpan(optional + DirectoryAt));
        int size = BinaryPrimitives.ReadInt32LittleEndian(firstPage.AsSpan(optional + DirectoryAt + 4));
        return rva > 0 && size > 0 ? new ExceptionTable(rva, size) : null;
    }

    /// The optional header's offset, or null where the page is no PE image or runs short of the bytes needed.
    private static int? OptionalHeader(byte[] firstPage, int bytesNeeded)
    {
        if (firstPage.Length < 64) return null;
        if (firstPage[0] != 'M' || firstPage[1] != 'Z') return null;

        int peAt = BitConverter.ToInt32(firstPage, PeOffsetAt);
        // This makes sure peAt + 24 + bytesNeeded fits within the page, so every later read at the
        // returned offset stays in bounds.
        if (peAt < 0 || peAt > firstPage.Length - OptionalHeaderAfterPe - bytesNeeded) return null;
        if (firstPage[peAt] != 'P' || firstPage[peAt + 1] != 'E' || firstPage[peAt + 2] != 0 || firstPage[peAt + 3] != 0)
            return null;

        return peAt + OptionalHeaderAfterPe;
    }
}
