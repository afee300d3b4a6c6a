// Stands in for the pilot client's plug-in API: only what the plug-in uses, written from its calls.
using System;

namespace RossCarlson.Vatsim.Vpilot.Plugins.Events {
    public class NetworkConnectedEventArgs : EventArgs {
        public string Callsign { get; set; }
        public string TypeCode { get; set; }
        public string SelcalCode { get; set; }
        public bool ObserverMode { get; set; }
    }
}
