using System.Collections.Generic;

namespace SyviRen.Xml
{
    // Maps the names in the XML to the numbers the board reads: a name's number is its place in
    // its list, and -1 when it is not listed. The lists are placeholders: the board's real tables
    // are not known here.
    class XmlKeyWords
    {
        public class KeyWordList
        {
            List<string> names = new List<string>();

            public KeyWordList(params string[] names)
            {
                this.names.AddRange(names);
            }

            // The names "prefix 1" to "prefix count"
            public KeyWordList(string prefix, int count)
            {
                for (int i = 1; i <= count; i++)
                {
                    names.Add(prefix + " " + i);
                }
            }

            public int ToInt(string name)
            {
                return names.IndexOf(name);
            }
        }

        public KeyWordList MacroType = new KeyWordList("Button", "RotaryWheel", "Analog Input", "Output");
        public KeyWordList DigIO = new KeyWordList("DigIO", 40);
        public KeyWordList EncInputs = new KeyWordList("Encoder", 20);
        public KeyWordList AnInputs = new KeyWordList("Analog", 6);

        static KeyWordList events = new KeyWordList("Press", "Release", "Left", "Right", "Change");
        static KeyWordList interfaceTypes = new KeyWordList("Keyboard", "Joystick");
        static KeyWordList commands = new KeyWordList("KeyDown", "KeyUp", "Delay", "SetOutput");
        // Data bytes of each command, in the order of commands
        static int[] commandNumDataBytes = { 1, 1, 1, 2 };

        public static int EventToInt(string name)
        {
            return events.ToInt(name);
        }

        public static int ITypeToInt(string name)
        {
            return interfaceTypes.ToInt(name);
        }

        public static int CommandToInt(string name)
        {
            return commands.ToInt(name);
        }

        // An unknown command has no data bytes
        public static int GetCommandNumDataBytes(string name)
        {
            int command = commands.ToInt(name);
            if (command < 0)
            {
                return 0;
            }
            return commandNumDataBytes[command];
        }
    }
}
