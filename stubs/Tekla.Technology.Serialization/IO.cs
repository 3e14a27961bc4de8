// Stand-in for the Tekla.Technology.Serialization library (see README): the binary reader and writer that
// SimpleBinarySerializer hands to remote object ids and to its IMarshalByRefObjectFormatter.
using System.IO;
using System.Text;

namespace Tekla.Technology.Serialization.IO
{
    public interface IBinaryReader
    {
        byte ReadByte();

        byte[] ReadBytes(int count);

        string ReadString();
    }

    public interface IBinaryWriter
    {
        void Write(byte value);

        void Write(byte[] buffer);

        void Write(string value);
    }

    /// <summary>Reads exactly the bytes asked for, so data that follows on the stream stays unread.</summary>
    internal sealed class BinaryStreamReader : BinaryReader, IBinaryReader
    {
        public BinaryStreamReader(Stream stream, bool leaveOpen)
            : base(stream, Encoding.UTF8, leaveOpen)
        {
        }
    }

    internal sealed class BinaryStreamWriter : BinaryWriter, IBinaryWriter
    {
        public BinaryStreamWriter(Stream stream, bool leaveOpen)
            : base(stream, Encoding.UTF8, leaveOpen)
        {
        }
    }
}
