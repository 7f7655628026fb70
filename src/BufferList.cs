using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace SyviRen
{
    // A class for storing mixed data
    // The bytes in the list are changeable
    // and the position of the read and write pointer may be set
    class BufferList
    {
        private List<byte> dataList = new List<byte>(10);
        private List<int> addr = new List<int>(10);
        private int readPos = 0;
        private int writePos = 0;

        // Sets where in the list the next write will be done
        public int WritePos
        {
            get { return (writePos); }
            // A value outside the current data is ignored and the old position is kept. The
            // addressed writes then go to the previous position.
            set { if ((value >= 0) && (value < dataList.Count)) writePos = value; }
        }

        // Sets where in the list the next byte will be read from
        public int ReadPos
        {
            get { return (readPos); }
            // Same rule as WritePos: an out-of-range value leaves the position unchanged.
            set { if ((value >= 0) && (value < dataList.Count)) readPos = value; }
        }

        // Returns the current data
        public List<byte> DataList
        {
            get { return (dataList); }
        }

        // Clears all data in the buffer
        public void Clear()
        {
            dataList.Clear();
            addr.Clear();
            readPos = 0;
            writePos = 0;
        }

        // Adds a "subset" to the buffer and marks where it starts.
        public void Add(List<byte> list)
        {
            // The mark is taken before appending, so it points at the first byte of the subset.
            addr.Add(dataList.Count);
            dataList.AddRange(list);
        }

        // Write data in different formats as values or strings
        public int WriteUInt8(int addr, int value)
        {
            WritePos = addr;
            return (WriteUInt8(value));
        }

        /// <summary>
        /// Only overwrites existing bytes and never grows the list. Returns 0 when the position is
        /// at the end.
        /// </summary>
        public int WriteUInt8(int value)
        {
            int size = 0;
            if (WritePos < dataList.Count)
            {
                dataList[WritePos++] = (byte)value;
                size = 1;
            }
            return (size);
        }

        public int WriteUInt16(int addr, int value)
        {
            WritePos = addr;
            return (WriteUInt16(value));
        }

        /// <summary>
        /// Low byte first. It can return 1 when only one byte was left before the end.
        /// </summary>
        public int WriteUInt16(int value)
        {
            int size = 0;
            size += WriteUInt8(value);
            size += WriteUInt8(value >> 8);
            return (size);
        }

        // Adds data at the end of the buffer
        // Simpler interface than above, does not require memory to be allocted span the
        // number of bytes to be written to
        public void AddUInt8(int value)
        {
            dataList.Add((byte)value);
        }

        public void AddUInt16(int value)
        {
            AddUInt8(value);
            AddUInt8(value >> 8);
        }

        public void AddUint32(int value)
        {
            AddUInt16(value);
            AddUInt16(value >> 16);
        }

        public int ReadUInt8(int addr)
        {
            ReadPos = addr;
            return (ReadUInt8());
        }

        public int ReadUInt8()
        {
            // Past the end this yields 0 and does not advance, so a string read there ends at
            // once.
            int value = 0;
            if ((ReadPos >= 0) && (ReadPos < dataList.Count))
            {
                value = dataList[ReadPos++];
            }
            return (value);
        }

        public string ReadString(int addr, int size)
        {
            // Sets the field directly, skipping the range check. ReadUInt8 still guards each
            // access.
            readPos = addr;
            return (ReadString(size));
        }

        public string ReadString(int maxSize)
        {
            string str = "";
            for (int i = 0; i < maxSize; i++)
            {
                int c = ReadUInt8();
                if (c == 0) break;
                str = str + (char)c;
            }
            return (str);
        }

        public int ReadUInt16()
        {
            // C# evaluates operands left to right, so the first byte read is the low byte.
            return (ReadUInt8() + (ReadUInt8() << 8));
        }

        public int ReadUInt32()
        {
            // The high word is shifted into a signed int, so values from 0x80000000 up come back
            // negative.
            return (ReadUInt16() + (ReadUInt16() << 16));
        }

        public void AddString(string str, int maxLength)
        {
            // Writes at most maxLength characters, each cut to its low byte, plus a terminator.
            // "abc" with maxLength 2 adds 3 bytes.
            if (str.Length < maxLength)
            {
                maxLength = str.Length;
            }
            for (int i = 0; i < maxLength; i++)
            {
                if (i < str.Length)
                {
                    AddUInt8(str[i]);
                }
                else
                {
                    AddUInt8(0);
                }
            }
            // Null terminator
            AddUInt8(0);
        }

        public void SetMark()
        {
            // Marks where the next added byte will go, for the offset table in GetRecord.
            addr.Add(dataList.Count);
        }

        // Adds the record array to the front of the list
        public List<byte> GetRecord()
        {
            // Record layout: one count byte, then one little-endian 16-bit offset per mark, then
            // the data. The count is cut to a byte and the offsets to 16 bits.
            List<byte> dlist = new List<byte>(dataList.Count + addr.Count * 4 + 1);
            dlist.Add((byte)addr.Count);
            for (int i = 0; i < addr.Count; i++)
            {
                // Offsets are shifted past the header of 1 + 2 * marks bytes. With 3 marks, a mark
                // at data offset 0 becomes 7 and one at 10 becomes 17.
                int p = (addr[i] + (addr.Count * 2) + 1);
                dlist.Add((byte)p);
                dlist.Add((byte)(p >> 8));
            }
            dlist.AddRange(dataList);
            return (dlist);
        }

        // Debug function to look at listbuffer
        public void WriteToListBox(ListBox listBox, int startAddr, int endAddr, int lineSize)
        {
            int i = 0;
            string saddr = "";
            string sstr = "";

            if (endAddr > dataList.Count)
            {
                endAddr = dataList.Count;
            }

            for (int p = startAddr; p < endAddr; p++)
            {
                // A full line is only flushed when the next byte arrives. The last partial or full
                // line is added after the loop.
                if (i == lineSize)
                {
                    listBox.Items.Add(saddr + " " + sstr);
                    i = 0;
                }
                if (i == 0)
                {
                    saddr = (p.ToString("X4")) + ": ";
                    sstr = "";
                }
                if (i < lineSize)
                {
                    saddr = saddr + (dataList[p].ToString("X2")) + " ";
                    // Only 33 to 127 are shown as text, so a space shows as a dot.
                    if (dataList[p] > 32 && dataList[p] < 128)
                    {
                        sstr = sstr + (char)dataList[p];
                    }
                    else
                    {
                        sstr = sstr + ".";
                    }
                    i++;
                }
            }
            if (i > 0)
            {
                listBox.Items.Add(saddr + " " + sstr);
            }
        }

        /*
        * Returns a unique fingerprint for the a given slice of the buffer
        */
        public byte[] GetHashValue(int start, int count)
        {
            SHA256Managed sha256Hash = new SHA256Managed();
            sha256Hash.Initialize();
            // GetRange throws when start or count fall outside the data.
            var bytes = dataList.GetRange(start, count).ToArray();
            return sha256Hash.ComputeHash(bytes, 0, bytes.Length);
        }
    }
}
