/*
 * Presents trace data as a read-only, forward-only stream holding one JSON array. Each Read
 * resumes where the last one stopped: first the opening bracket, then bytes left over from the
 * previous call, then metadata items serialized as JSON, then either the raw contents of the given
 * trace files or further serialized items from the second enumerator, and finally the closing
 * bracket. Bytes that do not fit the caller's buffer are kept for the next call, and commas are
 * placed between elements across all sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using TelemetrySvcMsgLib;

namespace Telemetry.Tracing
{
    public class TraceStream : Stream
    {
        readonly IEnumerator<TraceItem> _stream;
        readonly IEnumerator<TraceItem> _metadata;
        /// <summary>
        /// Set once the first element from any source is written; afterwards each new element is
        /// preceded by a comma.
        /// </summary>
        bool _hasItemWritten;
        readonly OneTraceFile[] _files;
        FileStream _fileStream;
        int _currentFileIndex;
        /// <summary>
        /// Bytes of an element that did not fit in the caller's buffer, written first on the next
        /// Read.
        /// </summary>
        byte[] _buffer;
        /// <summary>
        /// The caller's buffer for the Read in progress; _offset and _count give the next free
        /// position and the space left in it.
        /// </summary>
        byte[] _outputBuffer;
        int _offset;
        int _count;
        bool _isEof;
        /// <summary>
        /// When a file list is given, its files replace the streamed items after the metadata.
        /// </summary>
        bool CacheEnabled => _files != null;
        bool _isBegin = true;
        readonly Encoding _encoding = Encoding.UTF8;

        public TraceStream(IEnumerator<TraceItem> metadata, IEnumerator<TraceItem> stream, OneTraceFile[] files)
        {
            _metadata = metadata;
            _stream = stream;
            _files = files;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Copies as much of srcBuffer as fits; returns false when all of it fit with room to
        /// spare, and true when the caller's buffer is now full, saving the rest in _buffer. For
        /// example with 5 bytes free, a 3-byte source leaves 2 free and returns false, while an
        /// 8-byte source copies 5, keeps 3 and returns true.
        /// </summary>
        private bool TryFillBuffer(byte[] srcBuffer)
        {
            if (srcBuffer.Length < _count)
            {
                Buffer.BlockCopy(srcBuffer, 0, _outputBuffer, _offset, srcBuffer.Length);
                _offset += srcBuffer.Length;
                _count -= srcBuffer.Length;
                return false;
            }

            Buffer.BlockCopy(srcBuffer, 0, _outputBuffer, _offset, _count);
            _buffer = null;
            // When the source fits exactly, _buffer stays null and nothing is carried over.
            if (srcBuffer.Length > _count)
            {
                _buffer = new byte[srcBuffer.Length - _count];
                Buffer.BlockCopy(srcBuffer, _count, _buffer, 0, srcBuffer.Length - _count);
            }

            _offset += _count;
            _count = 0;
            _outputBuffer = null;
            return true;
        }

        /// <summary>
        /// Returns count whenever the caller's buffer gets filled, and less only on the call that
        /// writes the closing bracket; every call after that returns 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int origCount = count;

            if (_isEof)
            {
                return 0;
            }

            _outputBuffer = buffer;
            _offset = offset;
            _count = count;

            if (_isBegin)
            {
                _isBegin = false;
                if (TryFillBuffer(_encoding.GetBytes("[")))
                {
                    return origCount;
                }
            }

            if (_buffer != null)
            {
                // TryFillBuffer has already replaced _buffer with whatever still does not fit, so
                // returning here keeps that remainder for the next call.
                if (TryFillBuffer(_buffer))
                {
                    return origCount;
                }
                _buffer = null;
            }

            // Runs on every Read but yields nothing once the metadata enumerator is exhausted, so
            // the trace source takes over.
            if (GetMetaData())
            {
                _outputBuffer = null;
                return origCount;
            }

            if (CacheEnabled ? GetCachedTraces() : GetStreamedTrace())
            {
                _outputBuffer = null;
                return origCount;
            }

            // No source has more data: the stream is marked finished and the closing bracket
            // follows whatever this call already copied.
            _isEof = true;
            TryFillBuffer(_encoding.GetBytes("]"));
            _outputBuffer = null;
            return origCount - _count;
        }

        bool GetMetaData()
        {
            return GetTraceItems(_metadata);
        }
        bool GetStreamedTrace()
        {
            return GetTraceItems(_stream);
        }
        /// <summary>
        /// Returns true as soon as the caller's buffer is full, and false when the enumerator is
        /// null or has nothing left; its position carries over between Read calls.
        /// </summary>
        bool GetTraceItems(IEnumerator items)
        {
            if (items != null)
            {
                while (items.MoveNext())
                {
                    if (_hasItemWritten)
                    {
                        // If the comma alone fills the buffer, the whole serialized item is kept
                        // for the next call.
                        if (TryFillBuffer(_encoding.GetBytes(",")))
                        {
                            _buffer = _encoding.GetBytes(JsonConvert.SerializeObject(items.Current));
                            return true;
                        }
                    }
                    else
                    {
                        _hasItemWritten = true;
                    }

                    string traceItemString = JsonConvert.SerializeObject(items.Current);
                    byte[] contentBuffer = _encoding.GetBytes(traceItemString);
                    if (TryFillBuffer(contentBuffer))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies file bytes straight into the caller's buffer, moving to the next file when a read
        /// returns 0; returns false only when no file is left to open.
        /// </summary>
        bool GetCachedTraces()
        {
            int readCount = 1;
            while (_count > 0)
            {
                if (readCount == 0 || _fileStream == null)
                {
                    _fileStream?.Dispose();
                    _fileStream = NextFileStream;
                }

                if (_fileStream == null)
                {
                    return false;
                }
                // NextFileStream may write a comma that fills the buffer, so this check stops
                // before a file read with a count of 0.
                if (_count == 0)
                {
                    return true;
                }

                readCount = _fileStream.Read(_outputBuffer, _offset, _count);
                _count -= readCount;
                _offset += readCount;
            }

            return true;
        }

        /// <summary>
        /// Opens the next file in order, skipping any that cannot be opened, and writes the
        /// separating comma when an element came before it.
        /// </summary>
        FileStream NextFileStream
        {
            get
            {
                while (_currentFileIndex < _files.Length)
                {
                    try
                    {
                        FileStream fileStream = new FileStream(_files[_currentFileIndex].FullName, FileMode.Open, FileAccess.Read);
                        if (_hasItemWritten)
                        {
                            TryFillBuffer(_encoding.GetBytes(","));
                        }
                        else
                        {
                            _hasItemWritten = true;
                        }

                        return fileStream;
                    }
                    catch (Exception)
                    {
                        // This exception can happen if the file has been deleted on the backend between the time we found the file name
                        // and when we tried to open it, in which case just go on to the next file
                    }
                    finally
                    {
                        // Runs on success and failure alike, so each file is tried only once.
                        _currentFileIndex++;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Only the current file stream is released; the enumerators are left to whoever supplied
        /// them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _fileStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }
}
