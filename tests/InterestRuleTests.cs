/*
 * Checks the interest patch's pure logic without a running game. It covers finding and rewriting
 * the cap in a byte pattern, reading PE32+ headers and the x64 exception table to measure a
 * method, and RateKeeper's writes. The byte images are built by hand and read through a ReadModule
 * delegate that slices them.
 */
using System.Buffers.Binary;
using MoreRewards.Core;
using Xunit;

namespace MoreRewards.Tests;

public sealed class InterestRuleTests
{
    [Fact]
    public void The_cap_pattern_is_found_once_rewritten_and_refused_when_it_is_twice_or_torn()
    {
        // The pattern is planted at offset 40 of a zeroed 100-byte body. Rewriting it to 30 and
        // then back to 10 shows that Rewrite accepts its own output.
        var body = new byte[100];
        InterestCap.GameCode.ToArray().CopyTo(body, 40);
        Assert.Equal(40, InterestCap.FindIn(body));
        var rewritten = InterestCap.Rewrite(InterestCap.GameCode, 30)!;
        Assert.Equal(30, InterestCap.CapIn(rewritten));
        Assert.Equal(10, InterestCap.CapIn(InterestCap.Rewrite(rewritten, 10)!));
        // With a rewritten copy at 5 and the original at 40, FindIn sees two matches and returns
        // null.
        rewritten.CopyTo(body, 5);
        Assert.Null(InterestCap.FindIn(body));
        var torn = InterestCap.GameCode.ToArray();
        // Changing the byte two past the cap breaks the pattern, so reading it and rewriting it
        // both give null.
        torn[InterestCap.CapAt + 2] = 30;
        Assert.Null(InterestCap.CapIn(torn));
        Assert.Null(InterestCap.Rewrite(torn, 20));
        // A cap of 10 gives null, and 150 is held to 100.
        Assert.Null(InterestCap.From(10));
        Assert.Equal(100, InterestCap.From(150));
    }

    /// <summary>
    /// e_lfanew at 0x3C points to the signature at 0x80, so the optional header starts at 0x98,
    /// after the 20-byte file header. In that header, offset 56 is SizeOfImage and 108 is the
    /// directory count. Offset 136 is data directory 3, the exception table, given here as RVA
    /// 0x1000 and 36 bytes.
    /// </summary>
    private static byte[] Headers(int size = 4096, ushort magic = 0x20B)
    {
        var page = new byte[size];
        page[0] = (byte)'M';
        page[1] = (byte)'Z';
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(0x3C), 0x80);
        "PE\0\0"u8.CopyTo(page.AsSpan(0x80));
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(0x98), magic);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(0x98 + 56), 0x3000);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(0x98 + 108), 16);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(0x98 + 136), 0x1000);
        BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(0x98 + 140), 36);
        return page;
    }

    [Fact]
    public void The_headers_give_the_image_size_and_exception_table_and_nothing_when_short_or_not_64_bit()
    {
        Assert.Equal(0x3000, PeHeader.SizeOfImage(Headers()));
        Assert.Equal(new ExceptionTable(0x1000, 36), PeHeader.ExceptionTableOf(Headers()));
        // Magic 0x10B marks a 32-bit optional header. A page cut to 0x100 bytes ends before the
        // directory at 0x98 + 136 = 0x120.
        Assert.Null(PeHeader.ExceptionTableOf(Headers(magic: 0x10B)));
        Assert.Null(PeHeader.ExceptionTableOf(Headers()[..0x100]));
        // 32 bytes do not reach e_lfanew at 0x3C.
        Assert.Null(PeHeader.SizeOfImage(new byte[32]));
    }

    // An image with entries [0x2000,0x2040) [0x2040,0x2080) [0x2080,0x20C0), each with its own
    // unwind info; the third may chain back to a function.
    private static ReadModule Module(int thirdChainsTo)
    {
        var image = new byte[0x3000];
        int[] begins = [0x2000, 0x2040, 0x2080];
        for (var i = 0; i < 3; i++)
        {
            // Each 12-byte table entry holds the begin, end and unwind-info RVAs. An unwind byte
            // of 0x01 is version 1 with no flags.
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x1000 + i * 12), begins[i]);
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x1004 + i * 12), begins[i] + 0x40);
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x1008 + i * 12), 0x1100 + i * 0x20);
            image[0x1100 + i * 0x20] = 0x01;
        }
        if (thirdChainsTo != 0)
        {
            // Flag 0x4 in the top five bits marks chained info. With no unwind codes, the parent's
            // begin, end and unwind RVAs follow at offset 4, here 0x1144.
            image[0x1140] = 0x01 | 0x4 << 3;
            var chained = Array.IndexOf(begins, thirdChainsTo);
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x1144), thirdChainsTo);
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x1148), thirdChainsTo + 0x40);
            BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x114C), 0x1100 + chained * 0x20);
        }
        return (offset, count) => image[offset..(offset + count)];
    }

    [Fact]
    public void A_method_is_as_long_as_its_entry_and_the_chained_pieces_after_it_and_a_chained_start_is_no_method()
    {
        var table = new ExceptionTable(0x1000, 36);
        // The second entry alone spans 0x40. When the third entry chains back to it, the method
        // covers 0x80.
        Assert.Equal(0x40, FunctionTable.MethodLength(Module(0), 0x3000, table, 0x2040));
        Assert.Equal(0x80, FunctionTable.MethodLength(Module(0x2040), 0x3000, table, 0x2040));
        // The chained piece's own start gives null, and so does 0x2050, which starts no entry.
        Assert.Null(FunctionTable.MethodLength(Module(0x2040), 0x3000, table, 0x2080));
        Assert.Null(FunctionTable.MethodLength(Module(0), 0x3000, table, 0x2050));
        // An image size of 0x1010 ends before the table's end at 0x1000 + 36 = 0x1024, so the
        // length is refused.
        Assert.Null(FunctionTable.MethodLength(Module(0), 0x1010, table, 0x2040));
    }

    [Fact]
    public void RateKeeper_writes_the_rate_with_its_bonus_puts_it_back_and_releases_it_once()
    {
        // The first call writes 1500 with 500 kept. Reading 1500 back needs no write, while
        // finding 0 again writes 1500 with the put-back flag set. A bonus of 5 raises the write by
        // 500, to 2000. Use(null) writes 0 once and then returns null.
        var keeper = new RateKeeper(20);
        Assert.Equal(new RateWrite(1500, 500, false), keeper.Next(500, 0, 10000f));
        Assert.Null(keeper.Next(500, 1500, 10000f));
        Assert.Equal(new RateWrite(1500, 500, true), keeper.Next(500, 0, 10000f));
        keeper.UseBonus(5);
        Assert.Equal(new RateWrite(2000, 500, false), keeper.Next(500, 1500, 10000f));
        keeper.UseBonus(0);
        keeper.Use(null);
        Assert.Equal(new RateWrite(0, 500, false), keeper.Next(500, 2000, 10000f));
        Assert.Null(keeper.Next(500, 2000, 10000f));
    }
}
