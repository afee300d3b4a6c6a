// Stands in for the pilot client's plug-in API: only what the plug-in uses, written from its calls.
using System;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace RossCarlson.Vatsim.Vpilot.Plugins {
    /// <summary>
    /// The client's side of a plug-in: the events it raises and the requests it takes.
    /// </summary>
    public interface IBroker {
        event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        event EventHandler<RadioMessageReceivedEventArgs> RadioMessageReceived;
        event EventHandler<BroadcastMessageReceivedEventArgs> BroadcastMessageReceived;
        event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        event EventHandler NetworkDisconnected;

        void SendPrivateMessage(string to, string message);

        void RequestConnect(string callsign, string typeCode, string selcalCode);

        void RequestDisconnect();
    }
}
