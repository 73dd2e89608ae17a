/*
 * Walks a measurement file's tree through one Tdm handle. Open returns a root element id, and
 * relation lookups return the ids of that element's groups and then of each group's channels.
 * PrintProperties and Text turn each element's properties and values into indented console lines.
 */
using System;
using System.Linq;
using TELRAVIK.USI;

namespace UsiExample
{
    // Opens the measurement file named on the command line and prints each group and channel
    // with its properties and values.
    class Program
    {
        static void Main(string[] args)
        {
            using (Tdm tdm = new Tdm(1))
            {
                // If no command-line argument is given, args[0] throws IndexOutOfRangeException
                // before anything is printed.
                int root = tdm.Open(args[0], tUsiOpenMode.eUSI_OPENMODE_READONLY);
                foreach (int group in tdm.ElementGetRelations(root, "channelgroups"))
                {
                    PrintProperties("Group", tdm, group);
                    foreach (int channel in tdm.ElementGetRelations(group, "channels"))
                    {
                        PrintProperties("  Channel", tdm, channel);
                        tUsiType type;
                        ulong size;
                        // The size read here is passed as the count, with a start of 0, so every
                        // value of the channel is read.
                        tdm.ChannelGetTypeAndSize(channel, out type, out size);
                        Console.WriteLine("      values (" + size + ", " + type + "): " + Text(tdm.ChannelGetValues(channel, 0, size)));
                    }
                }
                tdm.Close();
            }
        }

        static void PrintProperties(string kind, Tdm tdm, int element)
        {
            Console.WriteLine(kind + " " + tdm.ElementGetPropertyValue(element, "name"));
            foreach (string name in tdm.ElementGetPropertyNames(element))
            {
                // The indent is the number of leading spaces in kind plus four. For "Group" that
                // gives 0 + 4 = 4 spaces, and for "  Channel" it gives 2 + 4 = 6, which lines
                // property rows up with the six-space values line.
                Console.WriteLine(new string(' ', kind.Length - kind.TrimStart().Length + 4) + name + " = " + Text(tdm.ElementGetPropertyValue(element, name)));
            }
        }

        static string Text(object value)
        {
            Array values = value as Array;
            // Array values, such as channel data, are joined with ", ". Any other value is printed
            // with its ToString.
            return values == null ? value.ToString() : string.Join(", ", values.Cast<object>());
        }
    }
}
