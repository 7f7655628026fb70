using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.XPath;
using SyviRen;
using SyviRen.Xml;
using Xunit;

// Tests share static state (UsbHid.Devices), so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigCreatorTests
{
    const string Config =
        "<ArcazeConfig><Config>" +
        "<Header><Name>Panel</Name><DirSelectInput>DigIO 3</DirSelectInput></Header>" +
        "<Interfaces><Interface>" +
        "<Header><Name>Keys</Name><Type>Joystick</Type></Header>" +
        "<Macros><Macro>" +
        "<Header><Type>RotaryWheel</Type><Input>Encoder 2</Input><Event>Right</Event>" +
        "<Delay>10</Delay><Pulse>5</Pulse><Description>Volume up</Description></Header>" +
        "<Steps><Step><Command>KeyDown</Command><Data>65</Data></Step>" +
        "<Step><Command>SetOutput</Command><Data>7</Data><Data>1</Data><Data>9</Data></Step></Steps>" +
        "</Macro></Macros>" +
        "</Interface></Interfaces>" +
        "</Config></ArcazeConfig>";

    static XPathDocument Document(string xml)
    {
        return new XPathDocument(new StringReader(xml));
    }

    // Where entry index of the record at 'at' starts in the block
    static int Entry(BufferList block, int at, int index)
    {
        // A record is a count byte followed by 16-bit offsets from the record's own start. E.g.
        // the record at 258 with count 1 has its first entry at 258 + 3 = 261.
        block.ReadPos = at + 1 + 2 * index;
        return at + block.ReadUInt16();
    }

    [Fact]
    public void CreateBuildsTheRecordsOfTheConfiguration()
    {
        ConfigCreator creator = new ConfigCreator();
        creator.Create(Document(Config).CreateNavigator());
        BufferList block = creator.Config;

        // Bytes 256 and 257 hold the whole block's length, low byte first. The records start at
        // 258.
        Assert.Equal(block.DataList.Count, block.ReadUInt8(256) + (block.ReadUInt8(257) << 8));
        Assert.Equal(1, block.ReadUInt8(258));
        int config = Entry(block, 258, 0);
        Assert.Equal(261, config);
        int header = Entry(block, config, 0);
        Assert.Equal("Panel", block.ReadString(Entry(block, header, 0), 20));
        // Keyword indices count from zero, so "DigIO 3" is stored as 2.
        Assert.Equal(2, block.ReadUInt8(Entry(block, header, 1)));

        int iface = Entry(block, Entry(block, config, 1), 0);
        Assert.Equal("Keys", block.ReadString(Entry(block, Entry(block, iface, 0), 0), 10));
        Assert.Equal(1, block.ReadUInt8(Entry(block, Entry(block, iface, 0), 1)));

        int macro = Entry(block, Entry(block, iface, 1), 0);
        int macroHeader = Entry(block, macro, 0);
        block.ReadPos = Entry(block, macroHeader, 0);
        // Three keyword indices come first, then Delay 10 and Pulse 5 as they stand.
        Assert.Equal(new[] { 1, 1, 3, 10, 5 }, Enumerable.Range(0, 5).Select(i => block.ReadUInt8()));
        Assert.Equal("Volume up", block.ReadString(Entry(block, macroHeader, 5), 20));

        // The second step keeps the two data bytes that SetOutput takes and drops the third
        int steps = Entry(block, macro, 1);
        Assert.Equal(2, block.ReadUInt8(steps));
        int step = Entry(block, steps, 1);
        // Reading to the end of the block also shows that this step is the last thing in it.
        Assert.Equal(new[] { 3, 7, 1 }, block.DataList.Skip(step).Select(b => (int)b));
    }

    [Fact]
    public void ADocumentWithNoConfigsGivesTheHeaderAndAnEmptyRecord()
    {
        ConfigCreator creator = new ConfigCreator();
        creator.Create(Document("<ArcazeConfig/>").CreateNavigator());

        // An empty document gives 256 leading bytes, 2 length bytes and a count of 0: 259 bytes in
        // all.
        Assert.Equal(259, creator.Config.DataList.Count);
        Assert.Equal(259, creator.Config.ReadUInt8(256) + (creator.Config.ReadUInt8(257) << 8));
        Assert.Equal(0, creator.Config.ReadUInt8(258));
    }

    [Fact]
    public void ImportListsTheBlockAndGetHashIsItsSha256()
    {
        ConfigCreator creator = new ConfigCreator();
        ListBox listBox = new ListBox();
        listBox.Items.Add("old line");

        creator.Import(listBox, Document(Config));

        byte[] block = creator.Config.DataList.ToArray();
        // Sixteen bytes per line, rounded up, e.g. 300 bytes give 19 lines. The old line is gone.
        Assert.Equal((block.Length + 15) / 16, listBox.Items.Count);
        Assert.StartsWith("0000: FF FF", (string)listBox.Items[0]);
        Assert.StartsWith("0100: " + block[256].ToString("X2") + " 01 01 03", (string)listBox.Items[16]);
        Assert.Equal(SHA256.Create().ComputeHash(block), creator.GetHash());
    }

    [Fact]
    public void KeyWordsAreTheirPlaceInTheirList()
    {
        XmlKeyWords keyWords = new XmlKeyWords();

        Assert.Equal(2, keyWords.MacroType.ToInt("Analog Input"));
        Assert.Equal(39, keyWords.DigIO.ToInt("DigIO 40"));
        Assert.Equal(-1, keyWords.EncInputs.ToInt("Encoder 21"));
        Assert.Equal(2, XmlKeyWords.GetCommandNumDataBytes("SetOutput"));
        Assert.Equal(0, XmlKeyWords.GetCommandNumDataBytes("Jump"));
    }
}
