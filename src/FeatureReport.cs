using HidSharp;

namespace SyviRen
{
    // One feature report of the device's report length, sent and read back whole.
    // Byte 0 is the report ID.
    class FeatureReport : BufferList
    {
        HidStream stream;
        int reportLength;

        public FeatureReport(HidStream stream, int length)
        {
            this.stream = stream;
            this.reportLength = length;
        }

        // Makes the report all zeros, with the write and read positions at 0
        public new void Clear()
        {
            base.Clear();
            for (int i = 0; i < reportLength; i++)
            {
                AddUInt8(0);
            }
        }

        public void WriteArray(byte[] data, int start, int length)
        {
            for (int i = start; i < start + length; i++)
            {
                WriteUInt8(data[i]);
            }
        }

        // Writes the low byte of each character from addr on, never growing the report, and a 0
        // after them when terminate is set
        public void WriteString(int addr, string str, bool terminate)
        {
            WritePos = addr;
            foreach (char c in str)
            {
                WriteUInt8(c);
            }
            if (terminate)
            {
                WriteUInt8(0);
            }
        }

        public void Set()
        {
            stream.SetFeature(DataList.ToArray());
        }

        // Reads the device's feature report into this buffer and returns the number of bytes read
        public int Get()
        {
            byte[] buffer = DataList.ToArray();
            stream.GetFeature(buffer);
            for (int i = 0; i < buffer.Length; i++)
            {
                DataList[i] = buffer[i];
            }
            return buffer.Length;
        }
    }
}
