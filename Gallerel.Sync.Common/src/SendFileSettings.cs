/*
 * Limits for sending a file in chunks. Values that are not positive fall back to the defaults, so
 * setting MaxChunks to 0 reads back 30 and setting MaxChunkSize to -1 reads back 2147483648.
 */
namespace Gallerel.Sync.Common
{
    public class SendFileSettings
    {
        /// <summary>
        /// This is 2^31, one past int.MaxValue, so it needs a long.
        /// </summary>
        private const long DefaultMaxChunkSize = 2147483648;
        private const int DefaultMaxChunks = 30;

        public bool SendCopyToMySelf { get; set; }

        public long MaxChunkSize
        {
            get { return _maxChunkSize; }
            set
            {
                _maxChunkSize = value > 0
                                ? value
                                : DefaultMaxChunkSize;
            }
        }

        public int MaxChunks
        {
            get { return _maxChunks; }
            set { _maxChunks = value > 0 ? value : DefaultMaxChunks; }
        }

        private long _maxChunkSize = DefaultMaxChunkSize;
        private int _maxChunks = DefaultMaxChunks;
    }
}
