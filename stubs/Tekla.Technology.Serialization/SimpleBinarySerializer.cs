// Stand-in for the Tekla.Technology.Serialization library (see README): a binary serializer of null, primitives,
// strings, one-dimensional arrays and exceptions, which hands by-reference objects to an IMarshalByRefObjectFormatter.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Tekla.Technology.Serialization.IO;

namespace Tekla.Technology.Serialization
{
    public struct SimpleBinarySerializerConfig
    {
        public bool LeaveStreamOpen { get; set; }

        public IMarshalByRefObjectFormatter MarshalByRefObjectFormatter { get; set; }
    }

    /// <summary>
    /// The hook through which the serializer writes an object as a reference instead of by value, and gets an
    /// object back for a reference that it reads.
    /// </summary>
    public interface IMarshalByRefObjectFormatter
    {
        bool IsMarshalByRef(object value);

        void Serialize(IBinaryWriter writer, object value);

        object Deserialize(IBinaryReader reader);
    }

    public static class SimpleBinarySerializer
    {
        // Each value starts with a tag: 0 for null, a TypeCode for primitives, strings and dates, or one below.
        private const byte ArrayTag = 32;
        private const byte ExceptionTag = 33;
        private const byte ReferenceTag = 34;

        public static void Serialize<T>(Stream stream, T value, SimpleBinarySerializerConfig config)
        {
            using (var writer = new BinaryStreamWriter(stream, config.LeaveStreamOpen))
            {
                Write(writer, value, config.MarshalByRefObjectFormatter);
                writer.Flush();
            }
        }

        public static T Deserialize<T>(Stream stream, SimpleBinarySerializerConfig config)
        {
            using (var reader = new BinaryStreamReader(stream, config.LeaveStreamOpen))
            {
                object value = Read(reader, config.MarshalByRefObjectFormatter);

                return value == null ? default : (T)value;
            }
        }

        private static void Write(BinaryStreamWriter writer, object value, IMarshalByRefObjectFormatter formatter)
        {
            if (value == null)
            {
                writer.Write((byte)TypeCode.Empty);
                return;
            }

            if (formatter != null && formatter.IsMarshalByRef(value))
            {
                writer.Write(ReferenceTag);
                formatter.Serialize(writer, value);
                return;
            }

            Type type = value.GetType();
            TypeCode code = Type.GetTypeCode(type);

            if (value is Exception exception)
            {
                // Exceptions keep their type, message, stack trace and inner exceptions through their own
                // serialization; the length prefix lets the reader take exactly these bytes.
                using (var buffer = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(buffer, exception);
                    writer.Write(ExceptionTag);
                    writer.Write((int)buffer.Length);
                    writer.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                }
            }
            else if (value is Array array && type.GetArrayRank() == 1 && array.GetLowerBound(0) == 0)
            {
                writer.Write(ArrayTag);
                writer.Write(type.GetElementType().AssemblyQualifiedName);
                writer.Write(array.Length);

                foreach (object item in array)
                {
                    Write(writer, item, formatter);
                }
            }
            else if (!type.IsEnum && code != TypeCode.Object && code != TypeCode.DBNull)
            {
                writer.Write((byte)code);
                WritePrimitive(writer, value, code);
            }
            else
            {
                throw new SerializationException($"Type '{type.FullName}' cannot be serialized.");
            }
        }

        private static object Read(BinaryStreamReader reader, IMarshalByRefObjectFormatter formatter)
        {
            byte tag = reader.ReadByte();

            switch (tag)
            {
                case (byte)TypeCode.Empty:
                    return null;

                case ReferenceTag:
                    if (formatter == null)
                    {
                        throw new SerializationException("A reference was read but no formatter was given to resolve it.");
                    }

                    return formatter.Deserialize(reader);

                case ExceptionTag:
                    using (var buffer = new MemoryStream(reader.ReadBytes(reader.ReadInt32())))
                    {
                        return new BinaryFormatter().Deserialize(buffer);
                    }

                case ArrayTag:
                    Type elementType = Type.GetType(reader.ReadString(), throwOnError: true);
                    Array array = Array.CreateInstance(elementType, reader.ReadInt32());

                    for (int i = 0; i < array.Length; i++)
                    {
                        array.SetValue(Read(reader, formatter), i);
                    }

                    return array;

                default:
                    return ReadPrimitive(reader, (TypeCode)tag);
            }
        }

        private static void WritePrimitive(BinaryStreamWriter writer, object value, TypeCode code)
        {
            switch (code)
            {
                case TypeCode.Boolean: writer.Write((bool)value); break;
                case TypeCode.Char: writer.Write((ushort)(char)value); break;
                case TypeCode.SByte: writer.Write((sbyte)value); break;
                case TypeCode.Byte: writer.Write((byte)value); break;
                case TypeCode.Int16: writer.Write((short)value); break;
                case TypeCode.UInt16: writer.Write((ushort)value); break;
                case TypeCode.Int32: writer.Write((int)value); break;
                case TypeCode.UInt32: writer.Write((uint)value); break;
                case TypeCode.Int64: writer.Write((long)value); break;
                case TypeCode.UInt64: writer.Write((ulong)value); break;
                case TypeCode.Single: writer.Write((float)value); break;
                case TypeCode.Double: writer.Write((double)value); break;
                case TypeCode.Decimal: writer.Write((decimal)value); break;
                case TypeCode.DateTime: writer.Write(((DateTime)value).ToBinary()); break;
                case TypeCode.String: writer.Write((string)value); break;
            }
        }

        private static object ReadPrimitive(BinaryStreamReader reader, TypeCode code)
        {
            switch (code)
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Char: return (char)reader.ReadUInt16();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.Decimal: return reader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case TypeCode.String: return reader.ReadString();
                default: throw new SerializationException($"Unknown value tag {(int)code}.");
            }
        }
    }
}
