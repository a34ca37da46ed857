/*
 * Stand-in for the game's daily interest and its native code: the points held times the role's
 * coin rate, rounded down, at least 1 while any are held, and no more than the cap byte in the
 * method's native code. That code lies in a small PE image registered as GameAssembly.dll: headers
 * with the image size and the exception directory, a sorted exception table with the method's
 * entry, and the method's body holding the cap pattern.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GameCore.HotUpdate.Battle.Logic
{
    public sealed partial class SurvivalResultsManager
    {
        private const int ImageSize = 0x3000;
        private const int TableAt = 0x1000;
        private const int UnwindAt = 0x1100;
        private const int MethodAt = 0x2040;
        private const int MethodLength = 0x60;
        private const int CapPatternAt = 0x20;
        private const int CapByteAt = 0x15;

        /// <summary>The game's cap pattern: the cap compared as a byte and moved as a 32-bit number.</summary>
        private static readonly byte[] CapCode =
        [
            0xF2, 0x0F, 0x2C, 0xC0, 0x85, 0xC0, 0x7F, 0x0B, 0x41, 0x0F, 0x2F, 0xF0, 0x76, 0x0F, 0x41, 0x8B,
            0xC7, 0xEB, 0x0A, 0x83, 0xF8, 0x0A, 0x7C, 0x05, 0xB8, 0x0A, 0x00, 0x00, 0x00,
        ];

        /// <summary>Points at the method's info, whose first pointer is its native code.</summary>
        public static readonly nint NativeMethodInfoPtr_SettleDailySurvivalPoints_Public_Void_0;

        private static readonly nint Code;

        static unsafe SurvivalResultsManager()
        {
            var image = (byte*)NativeMemory.AlignedAlloc(ImageSize, 4096);
            var bytes = new Span<byte>(image, ImageSize);
            bytes.Fill(0xCC);
            bytes[..TableAt].Clear();
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            BinaryPrimitives.WriteInt32LittleEndian(bytes[0x3C..], 0x80);
            "PE\0\0"u8.CopyTo(bytes[0x80..]);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes[0x84..], 0x8664);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes[0x86..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes[0x94..], 0xF0);
            var optional = bytes[0x98..];
            BinaryPrimitives.WriteUInt16LittleEndian(optional, 0x20B);
            BinaryPrimitives.WriteInt32LittleEndian(optional[56..], ImageSize);
            BinaryPrimitives.WriteInt32LittleEndian(optional[108..], 16);
            // The exception table: three functions sorted by start, the interest method in the middle.
            (int Begin, int End)[] functions = [(0x2000, 0x2030), (MethodAt, MethodAt + MethodLength), (0x20C0, 0x2100)];
            BinaryPrimitives.WriteInt32LittleEndian(optional[136..], TableAt);
            BinaryPrimitives.WriteInt32LittleEndian(optional[140..], functions.Length * 12);
            for (var i = 0; i < functions.Length; i++)
            {
                var entry = bytes[(TableAt + i * 12)..];
                BinaryPrimitives.WriteInt32LittleEndian(entry, functions[i].Begin);
                BinaryPrimitives.WriteInt32LittleEndian(entry[4..], functions[i].End);
                BinaryPrimitives.WriteInt32LittleEndian(entry[8..], UnwindAt);
            }
            bytes[UnwindAt] = 0x01;
            CapCode.CopyTo(bytes[(MethodAt + CapPatternAt)..]);
            Code = (nint)(image + MethodAt);
            var info = (nint*)NativeMemory.Alloc((nuint)sizeof(nint));
            *info = Code;
            NativeMethodInfoPtr_SettleDailySurvivalPoints_Public_Void_0 = (nint)info;
            if (RegisterModule("GameAssembly.dll", (nint)image, ImageSize) == 0)
                throw new InvalidOperationException("the game's module could not be registered");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterModule(string name, nint image, nuint size);

        /// <summary>The interest the last settlement paid.</summary>
        public int LastInterest { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SettleDailySurvivalPoints()
        {
            var rate = AgentTools.GetAgentComponent<AttributeComponent>(Role).Value(AttrName.Attr_Rate_Coin);
            LastInterest = _points <= 0 ? 0 : Math.Min(Math.Max((int)Math.Floor(_points * rate), 1), Cap());
            if (LastInterest > 0) AddSurvivalPoint(LastInterest);
        }

        /// <summary>The cap as the native code now holds it.</summary>
        private static int Cap() => Marshal.ReadByte(Code, CapPatternAt + CapByteAt);
    }
}
