/*
 * Checks the KCDC and KCD2 unpacker against the format's worked examples and against streams
 * written by Packer, an encoder that mirrors the decoder's bit reading. Each Packer call appends
 * bits and adds to Expected the bytes the decoder should produce, so a test writes literals, runs
 * and matches, then the end marker, and compares Expected with DecompressSource on Packed's
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Library3DMM.Tests
{
    public class CompressionTests
    {
        /// <summary>Writes a packed bit stream, least significant bit first.</summary>
        internal class Packer
        {
            readonly List<byte> bytes = new List<byte>();
            int bits;
            public readonly List<byte> Expected = new List<byte>();

            public Packer Put(int value, int count)
            {
                for (int i = 0; i < count; i++, bits++)
                {
                    // A new zero byte is appended each time the bit position reaches a byte
                    // boundary.
                    if (bits % 8 == 0) bytes.Add(0);
                    bytes[bits / 8] |= (byte)(((value >> i) & 1) << (bits % 8));
                }
                return this;
            }

            public Packer Length(int g)
            {
                int c = 0;
                while (2 << c <= g) c++;
                return Put((1 << c) - 1, c).Put(0, 1).Put(g - (1 << c), c);
            }

            // Distance classes: 0 + 6 bits + 1, 10 + 9 bits + 0x41, 110 + 12 bits + 0x241, 111 + 20 bits + 0x1241.
            public Packer Distance(int distance)
            {
                if (distance <= 0x40) return Put(0, 1).Put(distance - 1, 6);
                if (distance <= 0x240) return Put(1, 2).Put(distance - 0x41, 9);
                if (distance <= 0x1240) return Put(3, 3).Put(distance - 0x241, 12);
                return Put(7, 3).Put(distance - 0x1241, 20);
            }

            public Packer Copy(int distance, int count)
            {
                // Copies one byte at a time, so a distance shorter than the count repeats bytes
                // just added, as the decoder does.
                for (int i = 0; i < count; i++) Expected.Add(Expected[Expected.Count - distance]);
                return this;
            }

            public Packer KCDCLiteral(byte b) { Expected.Add(b); return Put(0, 1).Put(b, 8); }

            public Packer KCDCMatch(int distance, int g) =>
                Put(1, 1).Distance(distance).Length(g).Copy(distance, g + (distance > 0x1240 ? 2 : 1));

            public Packer KCD2Run(IList<byte> run)
            {
                Expected.AddRange(run);
                Length(run.Count).Put(0, 1);
                // k is the number of bits left in the current byte; the last byte's low k bits
                // fill them before the other bytes go in whole.
                int k = -bits & 7;
                Put(run.Last(), k);
                foreach (byte b in run.Take(run.Count - 1)) Put(b, 8);
                return Put(run.Last() >> k, 8 - k);
            }

            public Packer KCD2Match(int distance, int g) =>
                Length(g).Put(1, 1).Distance(distance).Copy(distance, g + (distance > 0x1240 ? 2 : 1));

            public byte[] Packed(string tag, int size) =>
                tag.Select(c => (byte)c).Concat(BitConverter.GetBytes(size).Reverse()).Concat(new byte[] { 0 })
                    .Concat(bytes).Concat(Enumerable.Repeat((byte)0xFF, 6)).ToArray();
        }

        static byte[] Bytes(string hex) => hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

        static byte[] Noise(int count) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 % 251)).ToArray();

        [Fact]
        public void UnpacksTheFormatExamples()
        {
            byte[] kcdc = Bytes("4B 43 44 43 00 00 00 05 00 82 02 FA FF FF FF FF FF FF");
            byte[] kcd2 = Bytes("4B 43 44 32 00 00 00 08 00 35 41 42 34 12 FE FF FF FF FF FF FF");

            Assert.True(_3DMMHelper.IsCompressed(kcdc) && _3DMMHelper.IsCompressed(kcd2));
            Assert.Equal("AAAAA", string.Concat(_3DMMHelper.DecompressSource(kcdc).Select(b => (char)b)));
            Assert.Equal("ABCABCAB", string.Concat(_3DMMHelper.DecompressSource(kcd2).Select(b => (char)b)));
        }

        [Fact]
        public void KCDCReadsEveryDistanceClassAtItsEdges()
        {
            var packer = new Packer();
            // 0x1300 literals give enough output for the largest distance, 0x1242, to reach back.
            foreach (byte b in Noise(0x1300)) packer.KCDCLiteral(b);
            // Each pair of distances straddles a class boundary, and the trailing bits are the end
            // marker.
            packer.KCDCMatch(0x40, 2).KCDCMatch(0x41, 3).KCDCMatch(0x240, 1).KCDCMatch(0x241, 6)
                .KCDCMatch(0x1240, 1).KCDCMatch(0x1241, 1).KCDCMatch(0x1242, 300).Put(1, 1).Put(7, 3).Put(0xFFFFF, 20);

            Assert.Equal(packer.Expected, _3DMMHelper.DecompressSource(packer.Packed("KCDC", packer.Expected.Count)));
        }

        [Fact]
        public void KCD2SplitsTheLastByteOfLiteralRuns()
        {
            var packer = new Packer();
            // 0x1000 - 1 is the longest run a length code can give, 2^11 + 2^11 - 1, since twelve
            // 1 bits mean the end; a one-byte run writes only its split byte, and distance 3 with
            // g = 40 copies 41 bytes that overlap themselves.
            packer.KCD2Run(Noise(0x1000 - 1)).KCD2Run(new byte[] { 0xA5 }).KCD2Run(Noise(0x300).Reverse().ToArray())
                .KCD2Match(0x1241, 2).KCD2Match(0x241, 1).KCD2Match(3, 40).KCD2Run(new byte[] { 0x5A, 0xC3 })
                .Put(0xFFF, 12);

            Assert.Equal(packer.Expected, _3DMMHelper.DecompressSource(packer.Packed("KCD2", packer.Expected.Count)));
        }

        [Fact]
        public void PlainDataPassesAndBrokenDataThrows()
        {
            byte[] plain = { 1, 0, 3, 3, 0x4B };
            Assert.False(_3DMMHelper.IsCompressed(plain));
            Assert.Equal(plain, _3DMMHelper.DecompressSource(plain));

            // The KCDC example again, but declaring 6 bytes instead of 5, so the size check fails.
            Assert.Throws<FormatException>(() => _3DMMHelper.DecompressSource(Bytes("4B 43 44 43 00 00 00 06 00 82 02 FA FF FF FF FF FF FF")));
            // The match at distance 2 reaches before the single literal, so DecompressSource
            // throws at the match itself.
            byte[] early = new Packer().KCDCLiteral(1).Put(1, 1).Distance(2).Length(1).Packed("KCDC", 3);
            Assert.Throws<FormatException>(() => _3DMMHelper.DecompressSource(early));
        }
    }
}
