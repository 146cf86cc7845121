using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Gallerel.Utilities.Mime
{
    public static class MimeHelper
    {
        /// <summary>
        /// The parts of a multipart/form-data body with one file field: its header, the file's
        /// bytes and the closing line, all with the same boundary.
        /// </summary>
        public static MimePart[] BuildMimeParts(string file, Stream stream, long length)
        {
            var boundary = "----" + Guid.NewGuid().ToString("N");
            var header = $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{Path.GetFileName(file)}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            return new[]
            {
                new MimePart(boundary, Encoding.UTF8.GetBytes(header)),
                new MimePart(boundary, stream, length),
                new MimePart(boundary, Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n"))
            };
        }

        /// <summary>
        /// Decodes a header value sent percent-encoded as UTF-8; other text is returned unchanged.
        /// </summary>
        public static string Utf8Decode(this string value)
        {
            return Uri.UnescapeDataString(value);
        }
    }

    public class MimePart
    {
        private readonly byte[] _bytes;
        private readonly Stream _stream;

        public MimePart(string boundary, byte[] bytes)
        {
            Boundary = boundary;
            _bytes = bytes;
            ContentLength = bytes.Length;
        }

        public MimePart(string boundary, Stream stream, long length)
        {
            Boundary = boundary;
            _stream = stream;
            ContentLength = length;
        }

        public string Boundary { get; }

        public long ContentLength { get; }

        /// <summary>
        /// Writes the part, stopping early when isStopped returns true or the token is cancelled.
        /// </summary>
        public void Write(Stream output, Func<bool> isStopped, CancellationToken cancellationToken)
        {
            if (_bytes != null)
            {
                output.Write(_bytes, 0, _bytes.Length);
                return;
            }

            var buffer = new byte[81920];
            int read;
            while (!isStopped() && !cancellationToken.IsCancellationRequested && (read = _stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
    }
}
