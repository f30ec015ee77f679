/*
 * Stores each serialized value as a linked chain of fixed-size blocks in one stream, with an
 * in-memory map from key to first block and a stack of free blocks, both rebuilt by scanning the
 * stream in the constructor. A payload is the 16-byte key, a 4-byte length and the DataContract
 * serialization, split across blocks after a 5-byte header of kind and next-block number, where -1
 * ends the chain. Every operation locks the map, since each one moves the shared stream position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Valretra.IOG.Storage
{
    /// <summary>
    /// Keeps values in a stream of fixed-size blocks; each block starts with its kind and the number
    /// of the value's next block, and a value's first block also holds its key and length.
    /// </summary>
    public class IndexedFileStorage : IKeyValueStorage<Guid, object>
    {
        const byte Free = 0, First = 1, Next = 2;
        const int HeaderSize = 5;

        readonly Stream stream;
        readonly int blockSize;
        readonly bool flushWrites;
        readonly Dictionary<Guid, int> index = new Dictionary<Guid, int>();
        readonly Stack<int> freeBlocks = new Stack<int>();
        readonly DataContractSerializer serializer = new DataContractSerializer(typeof(object), new[] { typeof(object[]) });

        public IndexedFileStorage(Stream stream, int blockSize, bool flushWrites)
        {
            this.stream = stream;
            this.blockSize = blockSize;
            this.flushWrites = flushWrites;

            var block = new byte[blockSize];
            stream.Position = 0;
            // Only whole blocks are scanned; Next blocks need no entry because they are reached
            // through their First block's chain.
            for (int i = 0; i < stream.Length / blockSize; i++)
            {
                stream.ReadExactly(block);
                if (block[0] == Free) freeBlocks.Push(i);
                else if (block[0] == First) index[new Guid(block.AsSpan(HeaderSize, 16))] = i;
            }
        }

        public object Value(Guid key)
        {
            lock (index)
            {
                if (!index.TryGetValue(key, out var block)) return null;

                var payload = new MemoryStream();
                var buffer = new byte[blockSize];
                for (; block != -1; block = BitConverter.ToInt32(buffer, 1))
                {
                    stream.Position = (long)block * blockSize;
                    stream.ReadExactly(buffer);
                    payload.Write(buffer, HeaderSize, blockSize - HeaderSize);
                }
                // The payload is the key, the length of the serialized value, then the value.
                var bytes = payload.GetBuffer();
                // GetBuffer avoids a copy, and the length field at byte 16 cuts off the zero
                // padding of the last block.
                return serializer.ReadObject(new MemoryStream(bytes, 20, BitConverter.ToInt32(bytes, 16)));
            }
        }

        public void AddOrUpdate(Guid key, object value)
        {
            lock (index)
            {
                // Freeing the old chain first lets the new value reuse its blocks.
                Remove(key);

                var data = new MemoryStream();
                data.Write(key.ToByteArray());
                // Skipping four bytes leaves a zero-filled gap for the length, written once the
                // serialized size is known.
                data.Position = 20;
                serializer.WriteObject(data, value);
                var payload = data.ToArray();
                BitConverter.TryWriteBytes(payload.AsSpan(16), payload.Length - 20);

                int chunk = blockSize - HeaderSize;
                // Ceiling division: with blockSize 256 the chunk is 251, so a 600-byte payload
                // takes 3 blocks and is padded to 753 bytes.
                var blocks = new int[(payload.Length + chunk - 1) / chunk];
                int end = (int)(stream.Length / blockSize);
                for (int i = 0; i < blocks.Length; i++)
                    blocks[i] = freeBlocks.Count > 0 ? freeBlocks.Pop() : end++;
                Array.Resize(ref payload, blocks.Length * chunk);

                var block = new byte[blockSize];
                for (int i = 0; i < blocks.Length; i++)
                {
                    block[0] = i == 0 ? First : Next;
                    BitConverter.TryWriteBytes(block.AsSpan(1), i + 1 < blocks.Length ? blocks[i + 1] : -1);
                    payload.AsSpan(i * chunk, chunk).CopyTo(block.AsSpan(HeaderSize));
                    stream.Position = (long)blocks[i] * blockSize;
                    stream.Write(block);
                }
                // The index points at the value only after all its blocks are written.
                index[key] = blocks[0];
                if (flushWrites) stream.Flush();
            }
        }

        public void Remove(Guid key)
        {
            lock (index)
            {
                if (!index.Remove(key, out var block)) return;

                var header = new byte[HeaderSize];
                for (; block != -1; block = BitConverter.ToInt32(header, 1))
                {
                    stream.Position = (long)block * blockSize;
                    // The header is read before the kind byte is overwritten, so the next-block
                    // number survives; only byte 0 changes.
                    stream.ReadExactly(header);
                    stream.Position = (long)block * blockSize;
                    stream.WriteByte(Free);
                    freeBlocks.Push(block);
                }
                if (flushWrites) stream.Flush();
            }
        }
    }
}
