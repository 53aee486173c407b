using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TransferConnector.Utils
{
    public class Compression
    {
        public static Byte[] Compress(byte[] inputBytes, int count = 0)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                using (GZipStream tinyStream = new GZipStream(outStream, CompressionMode.Compress, true))
                {
                    tinyStream.Write(inputBytes, 0, count == 0 ? inputBytes.Length : count);
                }
                outStream.WriteByte(251);
                outStream.WriteByte(1);
                outStream.WriteByte(2);
                outStream.WriteByte(3);
                outStream.Flush();
                return outStream.ToArray();
            }
        }
        public static Byte[] Decompress(byte[] inputData)
        {
            if (inputData.Length >= 6 &&
                inputData[inputData.Length - 4] == 251 && inputData[inputData.Length - 3] == 1 && inputData[inputData.Length - 2] == 2 && inputData[inputData.Length - 1] == 3 &&
                inputData[0] == 31 && inputData[1] == 139)
            {
                using (MemoryStream inputStream = new MemoryStream(inputData, 0, inputData.Length - 4))
                {
                    using (MemoryStream gzStream = new MemoryStream())
                    {
                        using (GZipStream tinyStream = new GZipStream(inputStream, CompressionMode.Decompress))
                        {
                            tinyStream.CopyTo(gzStream);
                        }
                        return gzStream.ToArray();
                    }
                }
            }
            return inputData;
        }
    }
}
