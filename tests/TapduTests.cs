/*
 * Checks TAPDU's T=1 block exchange against a card scripted as a queue of reply blocks, and checks
 * that AESCodec produces one continuous key stream. Block builds frames of NAD 0, PCB, length,
 * information and an LRC that XORs all earlier bytes. Send records every block TAPDU passes to its
 * transmit function and requires each scripted reply to be used exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using SelriLio;
using Xunit;

namespace Tests
{
    /// <summary>TAPDU's T=1 rules against a scripted card, and the AESCodec key stream.</summary>
    public class TapduTests
    {
        /// <summary>
        /// Worked example: Block(0x90) is 00 90 00 followed by LRC 0x90, the XOR of 00, 90 and 00.
        /// </summary>
        private static byte[] Block(int pcb, params byte[] information)
        {
            byte[] block = new byte[] { 0, (byte)pcb, (byte)information.Length }.Concat(information).Concat(new byte[] { 0 }).ToArray();
            block[block.Length - 1] = block.Take(block.Length - 1).Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));
            return block;
        }

        /// <summary>Sends the APDU to a card that answers each block with the next scripted reply; returns the blocks sent.</summary>
        private static List<byte[]> Send(byte[] apdu, out byte[] response, params byte[][] replies)
        {
            List<byte[]> sent = new List<byte[]>();
            Queue<byte[]> script = new Queue<byte[]>(replies);
            // Dequeue throws if TAPDU sends more blocks than were scripted, and the Empty check
            // below catches it sending fewer.
            TAPDU tapdu = new TAPDU(block => { sent.Add(block); return script.Dequeue(); });
            response = tapdu.Send(apdu);
            Assert.Empty(script);
            return sent;
        }

        private static byte[] Bytes(int count, int first)
        {
            // Consecutive byte values starting at first; the cast wraps them past 255.
            return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void Chained_blocks_are_acknowledged_both_ways()
        {
            // The 150 bytes go out as 92 and then 58. The first I-block carries the chaining bit
            // (0x20), the card acknowledges with R-block 0x90, and the last block has N(S)=1
            // (0x40).
            byte[] apdu = Bytes(150, 0);
            List<byte[]> sent = Send(apdu, out byte[] response,
                Block(0x90),
                Block(0x20, Bytes(92, 1)),
                Block(0x40, Bytes(10, 93)));

            Assert.Equal(Block(0x20, apdu.Take(92).ToArray()), sent[0]);
            Assert.Equal(Block(0x40, apdu.Skip(92).ToArray()), sent[1]);
            // The card's own chained block of 92 bytes is acknowledged with the same R-block 0x90
            // before its last 10 bytes arrive, and the two parts join into 102 bytes.
            Assert.Equal(Block(0x90), sent[2]);
            Assert.Equal(Bytes(102, 1), response);
        }

        [Fact]
        public void A_reply_with_a_bad_lrc_or_short_of_its_length_is_answered_with_an_r_block_error()
        {
            // Flipping the first information byte breaks the LRC. The other two faults are an
            // empty reply and a WTX request whose length says 1 with no byte following.
            byte[] corrupt = Block(0x00, 0x90, 0x00);
            corrupt[3] ^= 0xff;
            byte[] wtxWithoutItsByte = { 0x00, 0xc3, 0x01, 0xc2 };
            foreach (byte[] bad in new[] { corrupt, new byte[0], wtxWithoutItsByte })
            {
                List<byte[]> sent = Send(new byte[] { 0, 0xb0, 0, 0 }, out byte[] response,
                    bad,
                    Block(0x00, 0x90, 0x00));

                // Each fault is answered with R-block 0x82, and the good reply that follows
                // completes the APDU.
                Assert.Equal(Block(0x82), sent[1]);
                Assert.Equal(new byte[] { 0x90, 0x00 }, response);
            }
        }

        [Fact]
        public void After_a_resynch_the_whole_chained_apdu_is_sent_again()
        {
            byte[] apdu = Bytes(150, 0);
            byte[] corrupt = Block(0x00, 0x90, 0x00);
            corrupt[3] ^= 0xff;
            // Replies in order: an acknowledgement of block one, a WTX request that is answered in
            // turn, then three corrupt replies. After two R-block retries, TAPDU's sixth block is
            // a RESYNCH request (0xc0). Once the card answers 0xe0, N(S) restarts at 0 and the
            // whole APDU is sent again from its first block.
            List<byte[]> sent = Send(apdu, out byte[] response,
                Block(0x90),
                Block(0xc3, 0x01),
                corrupt, corrupt, corrupt,
                Block(0xe0),
                Block(0x90),
                Block(0x00, 0x90, 0x00));

            Assert.Equal(Block(0xc0), sent[5]);
            Assert.Equal(Block(0x20, apdu.Take(92).ToArray()), sent[6]);
            Assert.Equal(Block(0x40, apdu.Skip(92).ToArray()), sent[7]);
            Assert.Equal(new byte[] { 0x90, 0x00 }, response);
        }

        [Fact]
        public void S_block_ifs_and_wtx_requests_are_answered()
        {
            // The 40 bytes fit in one block. The card's WTX request (0xc3) and IFS request (0xc1)
            // are each echoed back as the matching response, 0xe3 and 0xe1, with the same byte.
            List<byte[]> sent = Send(Bytes(40, 0), out byte[] response,
                Block(0xc3, 0x02),
                Block(0xc1, 0x20),
                Block(0x00, 0x90, 0x00));

            Assert.Equal(Block(0xe3, 0x02), sent[1]);
            Assert.Equal(Block(0xe1, 0x20), sent[2]);
            Assert.Equal(new byte[] { 0x90, 0x00 }, response);
        }

        [Fact]
        public void Codec_stream_carries_across_blocks_and_calls()
        {
            byte[] key = Bytes(16, 0x10);
            byte[] nonce = Bytes(16, 0x80);
            Aes aes = Aes.Create();
            aes.Key = key;
            // Expected key stream: each block is AES of the block before it, starting from the
            // nonce, as in OFB.
            byte[] s1 = aes.EncryptEcb(nonce, PaddingMode.None);
            byte[] s2 = aes.EncryptEcb(s1, PaddingMode.None);
            byte[] s3 = aes.EncryptEcb(s2, PaddingMode.None);

            AESCodec codec = new AESCodec(key, new nonce_t(nonce));
            // Coding zeros returns the key stream itself. The 10 and then 30 bytes span three
            // 16-byte blocks, and the second call picks up at byte 10 of the first block.
            byte[] stream = codec.codec(new byte[10]).Concat(codec.codec(new byte[30])).ToArray();

            Assert.Equal(s1.Concat(s2).Concat(s3).Take(40), stream);
        }
    }
}
