using System.IO;

namespace SelriLio
{
    /// <summary>
    /// Bytes put and got at one position, as in a Java ByteBuffer: a new buffer stands at its end,
    /// one made from bytes at its first byte.
    /// </summary>
    public class ByteBuffer
    {
        private MemoryStream mStream = new MemoryStream();

        public ByteBuffer()
        {
        }

        public ByteBuffer(byte[] content)
        {
            mStream.Write(content, 0, content.Length);
            mStream.Position = 0;
        }

        public void PutByte(byte value)
        {
            mStream.WriteByte(value);
        }

        public void Put(byte[] values)
        {
            mStream.Write(values, 0, values.Length);
        }

        public byte GetByte()
        {
            int value = mStream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        public byte[] Get(int count)
        {
            if (count > Remaining())
            {
                throw new EndOfStreamException();
            }
            byte[] values = new byte[count];
            mStream.Read(values, 0, count);
            return values;
        }

        public long Remaining()
        {
            return mStream.Length - mStream.Position;
        }

        public byte[] ToArray()
        {
            return mStream.ToArray();
        }
    }
}
