using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace product
{
    /// <summary>
    /// A named block of memory that other processes open by its name; it lives until disposed.
    /// </summary>
    public class SharedMemory : IDisposable
    {
        private readonly MemoryMappedFile _map;

        public SharedMemory(int size, string name)
        {
            _map = MemoryMappedFile.CreateOrOpen(name, size);
        }

        /// <summary>
        /// Writes the first count bytes of buffer at the start of the block.
        /// </summary>
        public void CopyTo(byte[] buffer, int count)
        {
            using (MemoryMappedViewAccessor view = _map.CreateViewAccessor(0, count))
            {
                view.WriteArray(0, buffer, 0, count);
            }
        }

        public void Dispose()
        {
            _map.Dispose();
        }
    }

    /// <summary>
    /// Builds the bytes to put in a SharedMemory. A handle is written as 8 bytes, little-endian,
    /// so 32-bit and 64-bit readers find it alike.
    /// </summary>
    public class SharedMemoryWriter : IDisposable
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public SharedMemoryWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        public void AddIntPtr(IntPtr value)
        {
            _writer.Write(value.ToInt64());
        }

        public int Size
        {
            get { return (int)_stream.Length; }
        }

        public byte[] Buffer
        {
            get { return _stream.ToArray(); }
        }

        public void Dispose()
        {
            _writer.Dispose();
        }
    }
}
