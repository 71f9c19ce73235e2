// Part of the working replacement for the shared-dictionary library that the windows use: the
// port and the value encoding that this library and stubs/SharedDictionaryServer share.
//
// A client sends the dictionary NAME, then gets the entry count and each entry (key, value).
// After that it sends (key, value) for each write and gets (added, key, value) for each change.
using System.IO;

namespace GroupLab.Networking
{
    internal static class Wire
    {
        /// <summary>
        /// The server listens here, and tcp://HOST:NAME connects to HOST at this port.
        /// </summary>
        public const int Port = 5123;

        /// <summary>
        /// Writes an int or a string, tagged so that it is read back as the same type.
        /// </summary>
        public static void WriteValue(BinaryWriter writer, object value)
        {
            writer.Write(value is int);
            if (value is int)
            {
                writer.Write((int)value);
            }
            else
            {
                writer.Write((string)value);
            }
        }

        public static object ReadValue(BinaryReader reader)
        {
            if (reader.ReadBoolean())
            {
                return reader.ReadInt32();
            }
            return reader.ReadString();
        }
    }
}
