/*
 * Converts between objects and JSON bytes with a DataContractJsonSerializer built fresh for the
 * requested type on each call, and decodes raw bytes as UTF-8 text.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MisaTia
{
    /// <summary>Reading and writing JSON with System.Runtime.Serialization, which is already in the framework.</summary>
    internal static class Json
    {
        public static T Read<T>(byte[] bytes)
        {
            using (MemoryStream s = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);
        }

        public static byte[] Write<T>(T value)
        {
            using (MemoryStream s = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(s, value);
                // ToArray copies only the bytes written, so the result carries no unused buffer
                // space.
                return s.ToArray();
            }
        }

        public static string Utf8(byte[] bytes) { return Encoding.UTF8.GetString(bytes); }
    }
}
