// Stands in for the pilot client's plug-in API: only what the plug-in uses, written from its calls.
using System;

namespace RossCarlson.Vatsim.Vpilot.Plugins.Events {
    public class PrivateMessageReceivedEventArgs : EventArgs {
        public string From { get; set; }
        public string Message { get; set; }
    }

    public class RadioMessageReceivedEventArgs : EventArgs {
        public string From { get; set; }
        public string Message { get; set; }
    }

    public class BroadcastMessageReceivedEventArgs : EventArgs {
        public string From { get; set; }
        public string Message { get; set; }
    }
}
