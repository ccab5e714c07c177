/*
 * Wraps GZip compression for strings and byte arrays. An instance holds either a string to
 * compress or compressed bytes to expand, and CompressString and DecompressString move data
 * between those public fields. The static CompressBytes and DecompressBytes work on arrays alone
 * and share no state.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace RennoZa
{
    public class zipUtil
    {
        public int decompressedStrLength = 0;
        public byte[] compressedData = new byte[0];
        public string decompressedStr = string.Empty;

        public zipUtil(string inStr)
        {
            this.decompressedStr = inStr;
        }
        
        public zipUtil(byte[] inData, int inLength)
        {
            this.compressedData = inData;
            this.decompressedStrLength = inLength;
        }

		public zipUtil(byte[] inData)
		{
			this.compressedData = inData;
		}

        public bool CompressString()
        {
            var inputByte = UTF8Encoding.UTF8.GetBytes(this.decompressedStr);

            // Goes on only when UTF-8 uses one byte per character, as for an ASCII-only string:
            // "héllo" has 5 characters but 6 bytes, so the method returns false and leaves both
            // fields unchanged.
            if (inputByte.Length == this.decompressedStr.Length)
            {
                this.decompressedStr = string.Empty;
                using (var outputStream = new MemoryStream())
                {
                    // leaveOpen is true, so disposing the GZip stream, which flushes its final
                    // block, does not close outputStream before ToArray reads it.
                    using (var Compress = new GZipStream(outputStream, CompressionMode.Compress, true))
                        Compress.Write(inputByte, 0, inputByte.Length);
                    this.compressedData = outputStream.ToArray();
                }
                inputByte = null;
                return true;
            }
            return false;
        }

        public static byte[] CompressBytes(byte[] buffer)
        {
            using (var outputStream = new MemoryStream())
            {
                // As in CompressString, leaveOpen keeps the memory stream readable after the GZip
                // stream is disposed; a null buffer throws on buffer.Length.
                using (var Compress = new GZipStream(outputStream, CompressionMode.Compress, true))
                    Compress.Write(buffer, 0, buffer.Length);
                byte[] returnBuffer = outputStream.ToArray();
                buffer = null;
                return returnBuffer;
            }
        }

		public static byte[] DecompressBytes(byte[] buffer)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				// Create a GZIP stream with decompression mode.
				// ... Then create a buffer and write into while reading from the GZIP stream.
				using (GZipStream stream = new GZipStream(ms, CompressionMode.Decompress))
				{
					using (MemoryStream outputStream = new MemoryStream())
					{
						// CopyTo reads until the GZip stream ends, so the output size does not
						// need to be known in advance.
						stream.CopyTo(outputStream);
						return outputStream.ToArray();
					}
				}
			}
		}

        public bool DecompressString()
        {
            using (var decompressedStream = new MemoryStream(this.compressedData))
            {
                using (var Decompress = new GZipStream(decompressedStream, CompressionMode.Decompress))
                {
                    // read from stream
                    var srDecompress = new StreamReader(Decompress, UTF8Encoding.UTF8);
                    // Reads the whole stream as UTF-8 and replaces decompressedStr; data that is
                    // not GZip throws instead of returning false, so the method returns true
                    // whenever it returns at all.
                    this.decompressedStr = srDecompress.ReadToEnd();
                }

                return true;
            }
        }
    }
}
