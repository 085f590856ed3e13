using System;
using System.Net;

namespace MapEntity.Model
{
    /// <summary>
    /// Fetches raw tile bytes over HTTP for a given address.
    /// </summary>
    public class TileLoad
    {
        /// <summary>
        /// Returns null on any exception, including HTTP error statuses that GetResponse throws. It
        /// also returns null when ContentLength is zero or -1, the value for an unknown length.
        /// </summary>
        public static byte[] DownloadTile(Uri uri)
        {
            try
            {
                using HttpWebResponse response = (HttpWebResponse)WebRequest.Create(uri).GetResponse();
                using var stream = response.GetResponseStream();
                // The long length is cast to int, and that sets the size of the buffer, which is
                // never resized.
                var contentLength = (int)response.ContentLength;
                if (contentLength > 0)
                {
                    byte[] buffer = new byte[contentLength];
                    int read = 0;
                    while (read < contentLength)
                    {
                        // The loop reads until the stated length is filled. For example, with a
                        // length of 2048 and reads of 1024 and 1024 bytes, it ends when read
                        // reaches 2048. If the stream ends early, the loop stops and the rest of
                        // the buffer stays zero.
                        int count = stream.Read(buffer, read, contentLength - read);
                        if (count <= 0)
                        {
                            break;
                        }
                        read += count;
                    }
                    return buffer;
                }
            }
            catch
            {
            }
            return null;
        }
        public TileLoad()
        {
        }
    }
}
