using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using System.Runtime.InteropServices.WindowsRuntime;

namespace SelriLio
{
    /* Idea: in order to decrease transmission error probability on a long random stream encrypted with AES/ECB,
     *  different key streams are generated:
     *   - A readily encrypted stream from a reader random nonce
     *   - The previous stream is partially utilized to reencrypt the next one if the data is longer than the
     *     current encrypted stream
     *  
     *  NOTE: The encryption scheme works the same independently from transmission direction (PC<->Reader)
     */
    public class AESCodec
    {
        CryptographicKey mKey;
        nonce_t mNonce;
        byte[] currStream;
        int currStreamSize;

        public AESCodec(byte[] key, nonce_t nonce)
        {
            
            var symAlg = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesEcb);
            mKey = symAlg.CreateSymmetricKey(key.AsBuffer());
            mNonce = nonce;

            var nonceArray = nonce.ToArray();
            // ECB without padding needs the nonce to be a whole number of 16-byte blocks.
            currStream = CryptographicEngine.Encrypt(mKey, nonceArray.AsBuffer(), null).ToArray();
            currStreamSize = currStream.Length;
        }

        public byte[] encryptECB(byte[] value)
        {
            return CryptographicEngine.Encrypt(mKey, value.AsBuffer(), null).ToArray();
        }

        public byte[] codec(byte[] value)
        {
            byte[] ret = new byte[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                if (currStreamSize == 0)
                {
                    // An exhausted stream is encrypted again to form the next one. Example: a
                    // 16-byte stream and 20 input bytes re-encrypt once and leave 12 bytes unused.
                    currStream = encryptECB(currStream);
                    currStreamSize = currStream.Length;
                }

                // The offset Length - currStreamSize walks the stream from its first byte, and the
                // position carries over between calls, so both ends must pass the same bytes in
                // the same order. XOR makes one call both encrypt and decrypt.
                ret[i] = (byte)((value[i] ^ currStream[currStream.Length - currStreamSize]) & 0xFF);
                currStreamSize--;
            }

            return ret;
        }
    }
}
