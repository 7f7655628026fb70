/*
 * Turns an XML configuration into one flat byte block held in a BufferList. Create writes a fixed
 * lead-in and then appends one record per Config element, built by CreateConfig. CreateConfig
 * nests records from CreateInterface, which nests CreateMacro, which nests CreateStep. Each level
 * writes its header fields into one list and its children into another, then joins the two lists'
 * records into its own record. The finished block stays in the config field, so GetHash and Import
 * read whatever the last Create call produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyviRen
{
    class ConfigCreator
    {
 
        /// <summary>
        /// Writes the command byte, then at most as many Data values as GetCommandNumDataBytes
        /// gives for that command. Extra Data elements are ignored, and missing ones leave the step
        /// shorter. For example, a command needing 2 data bytes with three Data children yields 3
        /// bytes: the command, then the first and second values.
        /// </summary>
        private List<byte> CreateStep(System.Xml.XPath.XPathNavigator navigator)
        {
            BufferList list = new BufferList();
            System.Xml.XPath.XPathNodeIterator iter;
            
            
            String str = navigator.SelectSingleNode("Command").Value;        
            list.AddUInt8(Xml.XmlKeyWords.CommandToInt(str));
            int NumData = Xml.XmlKeyWords. GetCommandNumDataBytes(str);

            iter = navigator.Select("Data");
            while (iter.MoveNext() && NumData > 0)
            {
                NumData--;
                // Int32.Parse throws on a value that is not a plain decimal integer, and that
                // exception aborts the whole Create call.
                list.AddUInt8(Int32.Parse(iter.Current.Value, System.Globalization.NumberStyles.Integer));
            }

            return list.DataList;
        }

        /// <summary>
        /// Builds a macro record from a header and a step list. The header holds the type, input,
        /// event, delay, pulse and a 20-length description. The step list holds the records of
        /// every Step child, in document order. Every Header element read here must exist, since
        /// SelectSingleNode returns null for a missing one and reading .Value then throws.
        /// </summary>
        private List<byte> CreateMacro(System.Xml.XPath.XPathNavigator navigator)
        {
            System.Xml.XPath.XPathNodeIterator iter;
            BufferList Result = new BufferList();
            BufferList HeaderList = new BufferList();
            BufferList StepList = new BufferList();
            
            // first Header 
            
            // type
            String typeStr = navigator.SelectSingleNode("Header/Type").Value;
            HeaderList.SetMark();
            HeaderList.AddUInt8(xmlKeyWords.MacroType.ToInt(typeStr));
            // input
            String inputStr = navigator.SelectSingleNode("Header/Input").Value;
            HeaderList.SetMark();
            // The input name is looked up in the table that matches the macro type, so Button and
            // Output both use the digital table. A type matching none of the four strings writes
            // no input byte, and the following fields move up one place.
            if (typeStr == "Button" )
            {
                HeaderList.AddUInt8(xmlKeyWords.DigIO. ToInt(inputStr));
            }
            else if(typeStr == "RotaryWheel")
            {
                HeaderList.AddUInt8(xmlKeyWords.EncInputs.ToInt(inputStr));
            }
            else if(typeStr == "Analog Input")
            {
                HeaderList.AddUInt8(xmlKeyWords.AnInputs.ToInt(inputStr));
            }
            else if( typeStr == "Output")
            {
                HeaderList.AddUInt8(xmlKeyWords.DigIO.ToInt(inputStr));
            }
            // Event
            String eventStr = navigator.SelectSingleNode("Header/Event").Value;
            HeaderList.SetMark();
            HeaderList.AddUInt8(Xml.XmlKeyWords.EventToInt(eventStr));
            // delay
            String delayStr = navigator.SelectSingleNode("Header/Delay").Value;
            HeaderList.SetMark();
            HeaderList.AddUInt8(Int32.Parse(delayStr, System.Globalization.NumberStyles.Integer));
            // pulse
            String pulseStr = navigator.SelectSingleNode("Header/Pulse").Value;
            HeaderList.SetMark();
            HeaderList.AddUInt8(Int32.Parse(pulseStr, System.Globalization.NumberStyles.Integer));

            // description
            String descStr = navigator.SelectSingleNode("Header/Description").Value;
            HeaderList.SetMark();
            HeaderList.AddString(descStr,20);

            // Steps


            iter = navigator.Select("Steps/Step");
            while (iter.MoveNext())
            {
                StepList.Add(CreateStep(iter.Current));
            }


            Result.Add( HeaderList.GetRecord() );
            Result.Add( StepList.GetRecord() );

            return Result.GetRecord();
        }
        /// <summary>
        /// Builds an interface record from two parts. The header holds a 10-length name and the
        /// type code from ITypeToInt. It is followed by the records of every Macro under Macros, in
        /// document order.
        /// </summary>
        private List<byte> CreateInterface(System.Xml.XPath.XPathNavigator navigator)
        {
            BufferList Result = new BufferList();
            BufferList HeaderList = new BufferList();
            BufferList MacrosList = new BufferList();
            System.Xml.XPath.XPathNodeIterator iter;

            //name
            String nameStr = navigator.SelectSingleNode("Header/Name").Value;
            HeaderList.SetMark();
            HeaderList.AddString(nameStr, 10);

            // type
            String typeStr = navigator.SelectSingleNode("Header/Type").Value;
            HeaderList.SetMark();
            HeaderList.AddUInt8(Xml.XmlKeyWords.ITypeToInt(typeStr));



            // Macros
            iter = navigator.Select("Macros/Macro");
            while (iter.MoveNext())
            {
                MacrosList.Add(CreateMacro(iter.Current));
            }


            Result.Add(HeaderList.GetRecord());
            Result.Add(MacrosList.GetRecord() );

            return Result.GetRecord();
        }
        /// <summary>
        /// Builds one configuration record from two parts. The header holds a 20-length name and
        /// the digital-input code for DirSelectInput. It is followed by one record per Interface
        /// element.
        /// </summary>
        private List<byte> CreateConfig( System.Xml.XPath.XPathNavigator navigator)
        {
            BufferList ConfigList= new BufferList();
            BufferList interfaceList = new BufferList();
            BufferList Result = new BufferList();



            string  str;

            // Config header
            ConfigList.SetMark();
            //name
            str = navigator.SelectSingleNode("Header/Name").Value;
            ConfigList.AddString(str,20);
            // dir
            ConfigList.SetMark();
            str = navigator.SelectSingleNode("Header/DirSelectInput").Value;
            ConfigList.AddUInt8(xmlKeyWords.DigIO.ToInt(str));



            // Interfaces
            System.Xml.XPath.XPathNodeIterator iterator;
            iterator = navigator.Select("Interfaces/Interface");
            while (iterator.MoveNext())
            {
                interfaceList.Add(CreateInterface(iterator.Current));
            }

            Result.Add(ConfigList.GetRecord());
            Result.Add(interfaceList.GetRecord());


            return Result.GetRecord();
        }

        /// <summary>
        /// Holds the block produced by the last Create call. Create clears it first, so repeated
        /// calls do not accumulate data.
        /// </summary>
        BufferList config = new BufferList();
        public BufferList Config {get {return config;}
        }
        /// <summary>
        /// Instance used for the table lookups (MacroType, DigIO, EncInputs, AnInputs). Command,
        /// event and interface-type codes come from static XmlKeyWords methods instead.
        /// </summary>
        SyviRen.Xml.XmlKeyWords xmlKeyWords = new SyviRen.Xml.XmlKeyWords();
        /// <summary>
        /// Returns 0 in every case, and parse errors surface as exceptions instead. The XPath
        /// matches Config children of an ArcazeConfig element at any depth in the document, so
        /// several Config elements each add their own record.
        /// </summary>
        public int Create(System.Xml.XPath.XPathNavigator navigator)
        {

            System.Xml.XPath.XPathNodeIterator iterator;
            iterator = navigator.Select("//ArcazeConfig/Config");
            this.config.Clear();
            BufferList ConfigList = new BufferList();

            // The block starts with 256 bytes of 255 and a two-byte placeholder at offset 256. The
            // config records therefore begin at offset 258, and the placeholder is overwritten
            // with the total length once all records are added.
            for (int i = 0; i < 256; i++)
            {
                this.config.AddUInt8(255);
            }
            this.config.AddUInt16(0);

            while (iterator.MoveNext())
            {
                ConfigList.Add(CreateConfig(iterator.Current));
            } 
            this.config.Add(ConfigList.GetRecord());
 
            // The configs' record keeps its count byte, so an empty document gives a block of 259
            // bytes holding 259.
            this.config.WriteUInt16(256, this.config.DataList.Count);
           

            return 0;
        }
        /// <summary>
        /// Hashes the entire current block from offset 0, so it reflects the last Create call.
        /// Before any Create it covers an empty list.
        /// </summary>
        public byte[] GetHash()
        {
            return Config.GetHashValue ( 0,Config.DataList.Count);
        }
        /// <summary>
        /// Rebuilds the block from the document, then replaces the list box's items with a dump of
        /// the whole block.
        /// </summary>
        public void Import(System.Windows.Forms.ListBox listBox, System.Xml.XPath.XPathDocument document)
        {
            Create(document.CreateNavigator());
            listBox.Items.Clear();
            config.WriteToListBox(listBox, 0, config.DataList.Count, 16);
        }
    }
}
