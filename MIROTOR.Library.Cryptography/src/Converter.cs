/*
 * Static helpers that move data between the forms CrypterBase works with: UTF-8 text, Base64
 * strings, byte arrays, memory streams and BinaryFormatter object graphs, plus FixKeySize to force
 * a key to an exact length. Text always goes through UTF-8 here, so a string round-trips when both
 * directions use this class.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

namespace MIROTOR.Library.Cryptography
{
    public class Converter
    {
        #region Public Methods

        public static byte[] StringToBytes(string buffer)
        {
            Encoding encoder = GetEncoder();

            byte[] target = encoder.GetBytes(buffer);

            return target;
        }

        public static byte[] Bin64StringToBytes(string buffer)
        {
            byte[] target = Convert.FromBase64String(buffer);

            return target;
        }

        /// <summary>
        /// Reads Length bytes from the current position into one array, so a stream that was just
        /// written must be rewound first.
        /// </summary>
        public static byte[] StreamToBytes(Stream buffer)
        {
            int count = (int)buffer.Length;
            byte[] target = new byte[count];

            buffer.Read(target, 0, count);

            return target;
        }

        public static string BytesToString(byte[] buffer)
        {
            Encoding encoder = GetEncoder();

            string target = encoder.GetString(buffer);

            return target;
        }

        public static string BytesToBin64String(byte[] buffer)
        {
            string target = Convert.ToBase64String(buffer);

            return target;
        }

        public static object StreamToObject(Stream stream)
        {
            BinaryFormatter formatter = new BinaryFormatter();

            object target = formatter.Deserialize(stream);

            return target;
        }

        /// <summary>
        /// MemoryStream wraps the given array without copying it, and writable false makes any
        /// write throw.
        /// </summary>
        public static Stream BytesToStream(byte[] buffer, bool writable)
        {
            Stream stream = new MemoryStream(buffer, writable);

            return stream;
        }

        /// <summary>
        /// The graph must be serializable for BinaryFormatter. The returned stream is left
        /// positioned at its end, so readers seek to 0 before use.
        /// </summary>
        public static Stream ObjectToStream(object graph)
        {
            BinaryFormatter formatter = new BinaryFormatter();

            MemoryStream stream = new MemoryStream();

            formatter.Serialize(stream, graph);

            return stream;
        }

        /// <summary>
        /// Pads a short key with bytes equal to their index modulo 256 and truncates a long one.
        /// For example, key {7,8,9} with size 5 becomes {7,8,9,3,4}, and a key already of the right
        /// size is returned as the same array.
        /// </summary>
        public static byte[] FixKeySize(byte[] key, int size)
        {
            if (key.Length < size)
            {
                byte[] fixedKey = new byte[size];

                for (int i = 0; i < size; i++)
                {
                    if (i < key.Length)
                    {
                        fixedKey[i] = key[i];
                    }
                    else
                    {
                        fixedKey[i] = (byte)(i % 256);
                    }
                }

                return fixedKey;
            }
            else
            {
                if (key.Length > size)
                {
                    byte[] fixedKey = new byte[size];

                    for (int i = 0; i < size; i++)
                    {
                        fixedKey[i] = key[i];
                    }

                    return fixedKey;
                }
            }

            return key;
        }

        #endregion

        #region Private Methods

        private static Encoding GetEncoder()
        {
            return new UTF8Encoding();
        }

        #endregion
    }
}
