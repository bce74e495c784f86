/*
 * Reads a stream as a sequence of 32-bit words through a buffered BinaryReader, tracking bytes
 * consumed and bytes remaining so callers can poll progress. The stream is disposed on Close or
 * finalization only when the reader owns it.
 */
using System.IO;

namespace TraceDumpEngine
{
    class RawReader
    {
        #region Variables

        private System.IO.Stream _FileStream;
        private bool _Owned;
        private System.IO.BufferedStream _BufferedStream;
        private System.IO.BinaryReader _BinaryReader;
        private long _FileLengthRemaining;
        long _BytesRead;

        #endregion

        internal RawReader(Stream stream, bool owned)
        {
            _FileStream = stream;
            _Owned = owned;

            // Length is read once here, so 1-3 trailing bytes are never returned.
            _FileLengthRemaining = _FileStream.Length;
            _BufferedStream = new BufferedStream(_FileStream);
            _BinaryReader = new BinaryReader(_BufferedStream);
        }

        ~RawReader()
        {
            if (_Owned && _FileStream != null)
                Close();
        }

        public void Close()
        {
            if (_Owned && _FileStream != null)
                _FileStream.Dispose();

            _FileStream = null;
        }

        internal bool GetNextData(ref uint rData)
        {
            // Returns false once fewer than 4 bytes remain, so a 10-byte stream yields two words
            // and then false.
            if (_FileLengthRemaining < sizeof(uint))
                return false;

            rData = _BinaryReader.ReadUInt32();

            _FileLengthRemaining -= sizeof(uint);
            _BytesRead += sizeof(uint);
            return true;
        }

        internal long Position
        {
            get { return _BytesRead; }
        }

        public float GetProgress()
        {
            // Gives the fraction of the starting length consumed. A zero-length stream gives 0/0,
            // which is NaN.
            return (float)_BytesRead / (_BytesRead + _FileLengthRemaining);
        }
    }
}
