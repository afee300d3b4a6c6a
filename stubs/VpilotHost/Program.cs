// Stands in for the pilot client: loads the plug-in the way the client does, then turns lines
// typed on standard input into the broker's events.
using System;
using System.IO;
using System.Reflection;
using RossCarlson.Vatsim.Vpilot.Plugins;

namespace VpilotHost {
    public static class Program {
        private const string Usage = "usage: connect CALLSIGN TYPECODE [SELCAL] | observe CALLSIGN | disconnect | pm|radio|broadcast FROM TEXT (FROM - is blank)";

        public static void Main() {
            HostBroker broker = new HostBroker();

            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CobaltVPilotPlugin.dll"));
            foreach (Type type in assembly.GetExportedTypes()) {
                if (type.IsAbstract || !typeof(IPlugin).IsAssignableFrom(type)) continue;

                IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
                Console.WriteLine(plugin.Name);
                plugin.Initialize(broker);
            }

            string line;
            while ((line = Console.ReadLine()) != null) {
                string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0] : string.Empty;

                if (command == "connect" && words.Length >= 3) {
                    string[] codes = words[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    broker.Connect(words[1], codes[0], codes.Length > 1 ? codes[1] : null, false);
                } else if (command == "observe" && words.Length == 2) {
                    broker.Connect(words[1], null, null, true);
                } else if (command == "disconnect" && words.Length == 1) {
                    broker.Disconnect();
                } else if (words.Length == 3 && (command == "pm" || command == "radio" || command == "broadcast")) {
                    broker.Message(command, words[1] == "-" ? string.Empty : words[1], words[2]);
                } else {
                    Console.WriteLine(Usage);
                }
            }
        }
    }
}
