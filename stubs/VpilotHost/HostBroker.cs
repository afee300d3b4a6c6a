// Stands in for the pilot client's broker: raises the events that the host is told to, and does
// what the client would with the plug-in's requests by printing them.
using System;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace VpilotHost {
    public class NotConnectedException : Exception {
        public NotConnectedException() : base("Not connected to the network.") { }
    }

    public class AlreadyConnectedException : Exception {
        public AlreadyConnectedException() : base("Already connected to the network.") { }
    }

    public class HostBroker : IBroker {
        private volatile bool connected;

        public event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        public event EventHandler<RadioMessageReceivedEventArgs> RadioMessageReceived;
        public event EventHandler<BroadcastMessageReceivedEventArgs> BroadcastMessageReceived;
        public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        public event EventHandler NetworkDisconnected;

        public void SendPrivateMessage(string to, string message) {
            Console.WriteLine("private message to " + to + ": " + message);
            if (!connected) throw new NotConnectedException();
        }

        public void RequestConnect(string callsign, string typeCode, string selcalCode) {
            Console.WriteLine("connect requested: " + callsign + " " + typeCode + " " + (selcalCode ?? "null"));
            if (connected) throw new AlreadyConnectedException();

            Connect(callsign, typeCode, selcalCode, false);
        }

        public void RequestDisconnect() {
            Console.WriteLine("disconnect requested");
            if (!connected) throw new NotConnectedException();

            Disconnect();
        }

        public void Connect(string callsign, string typeCode, string selcalCode, bool observerMode) {
            connected = true;
            NetworkConnected?.Invoke(this, new NetworkConnectedEventArgs {
                Callsign = callsign, TypeCode = typeCode, SelcalCode = selcalCode, ObserverMode = observerMode
            });
        }

        public void Disconnect() {
            connected = false;
            NetworkDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public void Message(string kind, string from, string text) {
            if (kind == "pm") {
                PrivateMessageReceived?.Invoke(this, new PrivateMessageReceivedEventArgs { From = from, Message = text });
            } else if (kind == "radio") {
                RadioMessageReceived?.Invoke(this, new RadioMessageReceivedEventArgs { From = from, Message = text });
            } else {
                BroadcastMessageReceived?.Invoke(this, new BroadcastMessageReceivedEventArgs { From = from, Message = text });
            }
        }
    }
}
