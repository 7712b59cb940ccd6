using System;

namespace SAP.Middleware.Connector
{

    /// <summary>
    /// An extendable buffer, holding data of type T.
    /// Unlike other collections this implementation offers no danger of sudden performance decrease
    /// when the buffer is resized.</summary>
    /// <remarks>When a capacity increment is necessary, the internal memory is expanded to
    /// the double size - up to a size of 64k (automatic increment mode).
    /// Further capacity increments increase the capacity by no more than 32k.</remarks>
    /// 
    internal class DataBuffer<T>
    {

        /// <summary>
        /// Once capacity reaches this size, growth switches from doubling to adding this many
        /// elements at a time.
        /// </summary>
        private const int MAX_DEFAULT_CAPA_INC = 32768;  // 32k

        protected T[] data;
        protected int pos;

        private bool resizingEnabled = true;
        

        internal DataBuffer(int capa)
        {
            data = new T[capa];
            pos = 0;
        }

        //--- attributes ---

        internal int Length
        {
            get
            {
                return pos;
            }
            set
            {
                // Out-of-range values are clamped to 0..Capacity instead of throwing; shrinking
                // keeps the old elements in the array.
                if (value<0)
                {
                    pos = 0;
                }
                else if (value>data.Length)
                {
                    pos = data.Length;
                } else {
                    pos = value;
                }
            }
        }

        internal int Capacity
        {
            get
            {
                return data.Length;
            }
        }

        /// <summary>
        /// If this is set to false, then no resizing will occur and
        /// any access beyond the current capacity will cause an exception.
        /// </summary>
        internal bool ResizingEnabled
        {
            get
            {
                return resizingEnabled;
            }
            set
            {
                resizingEnabled = value;
            }
        }

        internal T[] Data
        {
            get
            {
                return data;
            }
        }

        internal T this[int index]
        {
            get
            {
                // Only the used part 0..Length-1 can be read or written, even when Capacity is
                // larger.
                if (index<0 || index>=pos)
                {
                    throw new RfcInvalidStateException("index "+Convert.ToString(index)+" out of range");
                }
                return data[index];
            }
            set
            {
                if (index < 0 || index >= pos)
                    throw new RfcInvalidStateException("index " + Convert.ToString(index) + " out of range");
                data[index] = value;
            }
        }
        
        //--- member functions ---
        
        internal void Append(T[] from, int offset, int len)
        {
            // Buffer.BlockCopy counts bytes, not elements, so these offsets and lengths are
            // correct only while T is byte.
            CheckCapa(len);
            Buffer.BlockCopy(from, offset, data, pos, len);
            pos += len;
        }

        internal void Append(DataBuffer<T> buffer, int offset, int len)
        {
            Append(buffer.data, offset, len);
        }

        internal void Append(DataBuffer<T> buffer, int offset)
        {
            // Copies from offset up to the source's Length; an offset past that Length gives a
            // negative count.
            Append(buffer.data, offset, buffer.Length-offset);
        }

        internal void Append(DataBuffer<T> buffer)
        {
            Append(buffer.data, 0, buffer.Length);
        }

        internal void Append(params T[] data)
        {
            Append(data, 0, data.Length);
        }

        internal void Append(T elem)
        {
            CheckCapa(1);
            data[pos] = elem;
            pos++;
        }
        

        internal void Clear()
        {
            pos = 0;
        }

        /// <summary>
        /// Moves the tail after offset+length down to offset. A range reaching Length or beyond
        /// just cuts the buffer at offset.
        /// </summary>
        internal void Remove(int offset, int length)
        {
            int end = offset + length;
            if (end<pos)
            {
                Buffer.BlockCopy(data, end, data, offset, pos-end);
                pos -= length;
            }
            else
            {
                pos = offset;
            }
        }

        internal int Fetch(T[] buffer, int srcOffset, int targetOffset, int length)
        {
            // A source offset at or past Length, or a length below 1, copies nothing and returns
            // 0.
            if (srcOffset >= pos || length < 1)
            {
                return 0;
            }
            // The target must hold the full requested length, even when fewer elements are
            // actually available.
            if (targetOffset + length > buffer.Length)
            {
                throw new RfcInvalidStateException(String.Format("target buffer size insufficient: {0} + {1} > {2}", targetOffset, length, buffer.Length));
            }
            // Copies at most up to Length: pos 10, srcOffset 8 and length 5 copy 2 elements.
            int copylen = Math.Min(pos, srcOffset + length) - srcOffset;
            Buffer.BlockCopy(data, srcOffset, buffer, targetOffset, copylen);
            return copylen;
         }

        internal T[] ToArray()
        {
            return ToArray(0, pos);
        }

        internal T[] ToArray(int offset, int length)
        {
            // Returns null, not an empty array, when offset is at or past Length, so an empty
            // buffer gives null.
            if (offset >= pos)
            {
               return null; // nothing to copy because source data length too short
            }
            // A length reaching past Length is cut down to the available elements.
            if (offset + length > pos)
            {
                length = pos - offset;
            }
            T[] result = new T[length];
            int cnt = 0;
            while (cnt<length)
            {
                result[cnt] = data[offset];
                cnt++;
                offset++;
            }
            return result;
        }

        internal bool IsFull()
        {
            return (pos==data.Length);
        }
      
        private void CheckCapa(int addSize)
        {
            int capa = data.Length;
            // Grows to the larger of the exact need and the growth step: capacity 1000 with pos
            // 1000 and addSize 5 grows to 2000; 40000 grows to 72768.
            if (capa-pos<addSize)
            {
                if (resizingEnabled)
                {
                    Array.Resize<T>(ref data, Math.Max(addSize + pos, capa < MAX_DEFAULT_CAPA_INC ? capa << 1 : capa + MAX_DEFAULT_CAPA_INC));
                }
                else
                {
                    // With resizing disabled, an overflowing append throws before any data is
                    // copied, so pos stays unchanged.
                    throw new RfcInvalidStateException("cannot resize this buffer: resizing is disabled");
                }
            }
        }
    }


    /// <summary>
    /// Contains a memory space holding arbitrary data
    /// and a position attribute that is adjusted by appending data, which will 
    /// automatically occur if no sufficient capacity is available.
    /// </summary>
    internal class ByteBuffer : DataBuffer<byte>
    {
        internal ByteBuffer(int capa) : base(capa)
        {
        }
        
        //--- convenience methods ---

        internal String ConvertToString(RfcCodepageConverter cpc, int index, int count)
        {
            // Checks that the range lies within Length before decoding; a negative count is not
            // caught here.
            if (index<0 || index+count>pos)
            {
                throw new RfcInvalidStateException("index "+Convert.ToString(index)+".."+Convert.ToString(index+count)+" out of range");
            }
            return cpc.GetString(data, index, count);
        }

        internal String ConvertToString(System.Text.Encoding encoding, int index, int count)
        {
            if (index<0 || index+count>pos)
            {
                throw new RfcInvalidStateException("index "+Convert.ToString(index)+".."+Convert.ToString(index+count)+" out of range");
            }
            return encoding.GetString(data, index, count);
        }
        
        /// <summary>
        /// Unlike the other overloads, this one does not check the range against Length.
        /// </summary>
        internal String ConvertToString(int index, int count)
        {
            return RfcUtilities.ByteArrayToString(data, index, count);
        }
    }
}
