// Stand-in for Netcode for GameObjects (Unity.Netcode) byte buffers and Unity.Collections allocators.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    /// <summary>
    /// Writes values as raw bytes. Copies of the struct share one buffer and position, as the
    /// engine's do. It grows up to MaxCapacity and throws OverflowException past it.
    /// </summary>
    public partial struct FastBufferWriter : IDisposable
    {
        private sealed class State
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
            public int MaxCapacity;
        }

        private readonly State state;

        /// <summary>
        /// The allocator argument is ignored and the bytes live in a managed array. Netcode
        /// allocates the writer's buffer in native memory with that allocator, and that memory must
        /// be freed with Dispose.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            state = new State { Buffer = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Length => Math.Max(state.Position, state.Length);

        public bool TryBeginWrite(int bytes)
        {
            int needed = state.Position + bytes;
            if (needed <= state.Buffer.Length) return true;
            if (needed > state.MaxCapacity) return false;
            int grown = Math.Min(state.MaxCapacity, Math.Max(needed, state.Buffer.Length * 2));
            Array.Resize(ref state.Buffer, grown);
            return true;
        }

        private void Put(ReadOnlySpan<byte> bytes)
        {
            if (!TryBeginWrite(bytes.Length)) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(state.Buffer.AsSpan(state.Position));
            state.Position += bytes.Length;
            if (state.Position > state.Length) state.Length = state.Position;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)));
        }

        /// <summary>A uint character count, then each character as two bytes (or one).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            int chars = s.Length;
            if (!TryBeginWrite(sizeof(uint) + chars * (oneByteChars ? 1 : 2))) throw new OverflowException("Writing past the end of the buffer");
            uint count = (uint)chars;
            WriteValueSafe(in count);
            foreach (char c in s)
            {
                if (oneByteChars) WriteByte((byte)c);
                else WriteValueSafe(in c);
            }
        }

        public void WriteByte(byte value) => Put(stackalloc byte[] { value });

        public byte[] ToArray() => state.Buffer.AsSpan(0, Length).ToArray();

        public void Dispose()
        {
            if (state == null) return;
            state.Buffer = Array.Empty<byte>();
            state.Position = state.Length = state.MaxCapacity = 0;
        }
    }

    /// <summary>
    /// Reads raw bytes written by FastBufferWriter. Copies share the position; reading past the
    /// end throws OverflowException.
    /// </summary>
    public partial struct FastBufferReader : IDisposable
    {
        private sealed class State
        {
            public byte[] Buffer;
            public int Position;
        }

        private readonly State state;

        /// <summary>
        /// As in the writer, the allocator is ignored here and the bytes are copied into a managed
        /// array. Netcode copies them into native memory allocated with that allocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            int count = length < 0 ? buffer.Length - offset : length;
            state = new State { Buffer = buffer.AsSpan(offset, count).ToArray() };
        }

        public bool TryBeginRead(int bytes) => bytes >= 0 && state.Position + bytes <= state.Buffer.Length;

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            ReadOnlySpan<byte> span = state.Buffer.AsSpan(state.Position, bytes);
            state.Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            if (!TryBeginRead((int)Math.Min(int.MaxValue, count * (oneByteChars ? 1L : 2L)))) throw new OverflowException("Reading past the end of the buffer");
            var text = new StringBuilder((int)count);
            for (uint i = 0; i < count; i++)
            {
                if (oneByteChars) text.Append((char)Take(1)[0]);
                else { ReadValueSafe(out char c); text.Append(c); }
            }
            s = text.ToString();
        }

        /// <summary>
        /// Dispose does nothing here, so a disposed reader can still be read. Netcode's reader
        /// frees the memory it copied its bytes into.
        /// </summary>
        public void Dispose() { }
    }
}
