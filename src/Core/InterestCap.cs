/*
 * Recognises and rewrites one fixed machine code pattern that holds the daily interest cap in two
 * places: one byte at CompareCapAt and a little-endian int32 at MoveCapAt. CapIn accepts the
 * pattern with any cap from 1 to MostCap, as long as both places agree, so code that has already
 * been rewritten is still recognised. Rewrite builds a fresh copy carrying the new cap, but only
 * when the given code passes that check.
 */
using System.Buffers.Binary;

namespace MoreRewards.Core;

public static class InterestCap
{
    public const int GameCap = 10;
    public const int DefaultCap = 0;
    public const int MostCap = 100;
    public const string MethodInfoField = "NativeMethodInfoPtr_SettleDailySurvivalPoints_";

    public static readonly IReadOnlyList<byte> GameCode =
    [
        0xF2, 0x0F, 0x2C, 0xC0,
        0x85, 0xC0,
        0x7F, 0x0B,
        0x41, 0x0F, 0x2F, 0xF0,
        0x76, 0x0F,
        0x41, 0x8B, 0xC7,
        0xEB, 0x0A,
        0x83, 0xF8, 0x0A,
        0x7C, 0x05,
        0xB8, (byte)GameCap, 0x00, 0x00, 0x00
    ];

    public const int CapAt = 0x13;
    private const int CompareCapAt = CapAt + 0x2;
    private const int MoveCapAt = CapAt + 0x6;

    public static int? FindIn(ReadOnlySpan<byte> body)
    {
        int? found = null;
        for (var i = 0; i <= body.Length - GameCode.Count; i++)
        {
            if (body[i] != GameCode[0])
            {
                continue;
            }

            if (CapIn(body.Slice(i, GameCode.Count).ToArray()) is null)
            {
                continue;
            }

            if (found is not null)
            {
                // A second match makes the site ambiguous, so no offset is returned.
                return null; 
            }

            found = i;
        }

        return found;
    }

    public static int? From(int maxInterest)
    {
        // Zero, a negative value or the game's own cap mean no change, and larger values are
        // clamped: 250 gives 100, and 10 gives null.
        return maxInterest > 0 && maxInterest != GameCap ? Math.Min(maxInterest, MostCap) : null;
    }

    public static byte[]? Rewrite(IReadOnlyList<byte> code, int cap)
    {
        if (cap is < 1 or > MostCap)
        {
            throw new ArgumentOutOfRangeException(nameof(cap), cap,
                                                  "a cap comes from From, or is the game's");
        }

        if (CapIn(code) is null)
        {
            return null; 
        }

        // The copy is built from GameCode rather than from code, so every byte outside the two cap
        // fields always matches the known pattern.
        var rewritten = GameCode.ToArray();
        rewritten[CompareCapAt] = (byte)cap;
        BinaryPrimitives.WriteInt32LittleEndian(rewritten.AsSpan(MoveCapAt), cap);
        return rewritten;
    }

    public static int? CapIn(IReadOnlyList<byte> code)
    {
        if (code.Count != GameCode.Count)
        {
            return null;
        }

        var copy     = code.ToArray();
        var cap      = copy[CompareCapAt];
        var moved    = BinaryPrimitives.ReadInt32LittleEndian(copy.AsSpan(MoveCapAt));
        if (cap is < 1 or > MostCap || moved != cap)
        {
            return null;
        }

        var rewritten = GameCode.ToArray();
        rewritten[CompareCapAt] = cap;
        BinaryPrimitives.WriteInt32LittleEndian(rewritten.AsSpan(MoveCapAt), cap);
        return copy.SequenceEqual(rewritten) ? cap : null;
    }
}
