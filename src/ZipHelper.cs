using System.IO;
using System.IO.Compression;

namespace CommonTools
{
    /// <summary>
    /// Compression of the panel and job details stored in the database
    /// </summary>
    public static class ZipHelper
    {
        /// <summary>
        /// Returns a new stream holding the gzip of the input from its current position
        /// </summary>
        public static MemoryStream Compress(MemoryStream input)
        {
            MemoryStream output = new MemoryStream();
            using (GZipStream zip = new GZipStream(output, CompressionMode.Compress, true))
            {
                input.CopyTo(zip);
            }
            output.Seek(0, SeekOrigin.Begin);
            return output;
        }
    }
}
