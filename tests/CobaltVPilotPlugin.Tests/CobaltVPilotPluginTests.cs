/*
 * Runs the plug-in against a recording broker and a TCP listener that plays the companion app,
 * then checks both directions of the bridge. The fixture starts the listener, initialises one
 * plug-in, accepts its connection and reads its two greeting lines, so every test starts after the
 * greeting. Broker events the tests raise come out as JSON lines read with Next, and JSON lines
 * sent with Send come back as broker calls read with NextCall. All tests in the class share this
 * one fixture, plug-in and socket, so each test must read every line it causes, or the next test
 * reads it instead.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;
using Xunit;

namespace Cobalt.VPilot.Tests {
    // Named as the client's exception, which the plug-in matches by name only.
    public class NotConnectedException : Exception { }

    /// <summary>
    /// Records the plug-in's requests, throws Failure once from the next connect or disconnect
    /// request, and raises the client's events on demand.
    /// </summary>
    public class RecordingBroker : IBroker {
        /// <summary>
        /// A blocking collection lets NextCall wait up to the timeout for a call that arrives after
        /// Send has already returned.
        /// </summary>
        public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
        /// <summary>
        /// Set by a test and cleared by the next connect or disconnect request, so only that one
        /// request throws; SendPrivateMessage never throws it.
        /// </summary>
        public Exception Failure;

        public event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        public event EventHandler<RadioMessageReceivedEventArgs> RadioMessageReceived;
        public event EventHandler<BroadcastMessageReceivedEventArgs> BroadcastMessageReceived;
        public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        public event EventHandler NetworkDisconnected;

        public void SendPrivateMessage(string to, string message) {
            Calls.Add("SendPrivateMessage " + to + " " + message);
        }

        public void RequestConnect(string callsign, string typeCode, string selcalCode) {
            Request("RequestConnect " + callsign + " " + typeCode + " " + (selcalCode ?? "null"));
        }

        public void RequestDisconnect() {
            Request("RequestDisconnect");
        }

        private void Request(string call) {
            Calls.Add(call);
            // The swap clears Failure before throwing, so the request after a failing one
            // succeeds.
            Exception failure = Interlocked.Exchange(ref Failure, null);
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Events are raised without a null check, so a test fails with NullReferenceException if
        /// the plug-in has not subscribed. SelcalCode is always "", yet the reconnect test expects
        /// "RequestConnect BAW12 B738 null", so that empty code reaches RequestConnect as null.
        /// </summary>
        public void Connect(string callsign, string typeCode, bool observerMode) {
            NetworkConnected(this, new NetworkConnectedEventArgs { Callsign = callsign, TypeCode = typeCode, SelcalCode = "", ObserverMode = observerMode });
        }

        public void Disconnect() {
            NetworkDisconnected(this, EventArgs.Empty);
        }

        public void Private(string from, string message) {
            PrivateMessageReceived(this, new PrivateMessageReceivedEventArgs { From = from, Message = message });
        }

        public void Radio(string from, string message) {
            RadioMessageReceived(this, new RadioMessageReceivedEventArgs { From = from, Message = message });
        }

        public void Broadcast(string from, string message) {
            BroadcastMessageReceived(this, new BroadcastMessageReceivedEventArgs { From = from, Message = message });
        }
    }

    /// <summary>
    /// The companion's end: listens on the plug-in's port before the one plug-in of the run is
    /// initialised, then keeps the greeting it got.
    /// </summary>
    public class CompanionFixture : IDisposable {
        /// <summary>
        /// One limit serves the accept wait, the socket's read timeout and the wait for broker
        /// calls.
        /// </summary>
        private const int TimeoutMs = 15000;

        public readonly RecordingBroker Broker = new RecordingBroker();
        public readonly string[] Greeting;
        /// <summary>
        /// Fixed loopback port that the plug-in connects to.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 52180);
        private readonly TcpClient companion;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>
        /// The listener is started before Initialize so that the plug-in's connection is queued
        /// rather than refused, and accepted afterwards.
        /// </summary>
        public CompanionFixture() {
            listener.Start();
            IPlugin plugin = new CobaltVPilotPlugin();
            plugin.Initialize(Broker);

            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            if (!accept.Wait(TimeoutMs)) throw new TimeoutException("The plug-in did not connect.");
            companion = accept.Result;
            // With a read timeout, Next throws instead of hanging when the plug-in sends nothing.
            companion.ReceiveTimeout = TimeoutMs;
            reader = new StreamReader(companion.GetStream(), Encoding.UTF8);
            // No byte-order mark, so the first line the plug-in reads is plain JSON; AutoFlush
            // sends each line at once.
            writer = new StreamWriter(companion.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            // The hello line, then the network status, read here so that no test has to consume
            // them.
            Greeting = new string[] { Next(), Next() };
        }

        /// <summary>
        /// Returns null once the plug-in closes its end.
        /// </summary>
        public string Next() {
            return reader.ReadLine();
        }

        public void Send(string line) {
            writer.WriteLine(line);
        }

        /// <summary>
        /// Fails the test if the plug-in makes no broker call within 15 seconds.
        /// </summary>
        public string NextCall() {
            string call;
            Assert.True(Broker.Calls.TryTake(out call, TimeoutMs), "No broker call.");
            return call;
        }

        public void Dispose() {
            companion.Close();
            listener.Stop();
        }
    }

    public class CobaltVPilotPluginTests : IClassFixture<CompanionFixture> {
        /// <summary>
        /// The answer to a connect command while no usable connect has been recorded.
        /// </summary>
        private const string Refused = "{\"type\":\"networkConnectResult\",\"ok\":false,\"error\":\"Connect once from the vPilot window. After that, Cobalt can reconnect you.\"}";

        private readonly CompanionFixture companion;
        private readonly RecordingBroker broker;

        public CobaltVPilotPluginTests(CompanionFixture companion) {
            this.companion = companion;
            broker = companion.Broker;
        }

        /// <summary>
        /// Inserts its arguments unescaped, so callers pass text already escaped as it appears in
        /// JSON.
        /// </summary>
        private static string Relayed(string from, string message, string channel) {
            return "{\"type\":\"privateMessage\",\"from\":\"" + from + "\",\"message\":\"" + message + "\",\"channel\":\"" + channel + "\"}";
        }

        /// <summary>
        /// Checks only the prefix, because the line goes on with the callsign; consuming it keeps
        /// the stream in step.
        /// </summary>
        private void Online(string callsign, string typeCode, bool observerMode) {
            broker.Connect(callsign, typeCode, observerMode);
            Assert.StartsWith("{\"type\":\"network\",\"connected\":true", companion.Next());
        }

        [Fact]
        public void Bridge_GreetsWithHelloThenNetworkStatus() {
            Assert.Equal(new string[] { "{\"type\":\"hello\",\"client\":\"vpilot\",\"version\":\"1.4.1\"}", "{\"type\":\"network\",\"connected\":false}" }, companion.Greeting);
        }

        [Fact]
        public void NetworkStatus_FollowsConnectAndDisconnect() {
            // The disconnect line still carries the last callsign, BAW12.
            broker.Connect("BAW12", "B738", false);
            Assert.Equal("{\"type\":\"network\",\"connected\":true,\"callsign\":\"BAW12\"}", companion.Next());
            broker.Disconnect();
            Assert.Equal("{\"type\":\"network\",\"connected\":false,\"callsign\":\"BAW12\"}", companion.Next());
        }

        [Fact]
        public void PrivateMessages_AreNormalisedEscapedOrDropped() {
            // " *egll_twr* " is trimmed, loses its asterisks and becomes EGLL_TWR; the quotes and
            // newline come out as \" and \n.
            broker.Private(" *egll_twr* ", "say \"hi\"\nnow");
            Assert.Equal(Relayed("EGLL_TWR", "say \\\"hi\\\"\\nnow", "private"), companion.Next());
            // From "MESSAGE", a "[UNICOM]: " prefix names the sender and is removed from the text.
            broker.Private("MESSAGE", "[UNICOM]: field closed");
            Assert.Equal(Relayed("UNICOM", "field closed", "private"), companion.Next());
            // Neither the blank message nor the blank sender is named here: the next line read is
            // "hi" from MESSAGE, so the whitespace-only message gave no line and the blank sender
            // became MESSAGE.
            broker.Private("EGLL_TWR", "   ");
            broker.Private(" ", "hi");
            Assert.Equal(Relayed("MESSAGE", "hi", "private"), companion.Next());
        }

        [Fact]
        public void Radio_RelaysOnlineWhatConcernsUs() {
            // Radio sent while offline gives no line: after reconnecting, the next line read is
            // the relay from the second Radio call.
            Online("BAW12", "B738", false);
            broker.Disconnect();
            companion.Next();
            broker.Radio("EGLL_TWR", "BAW12 climb FL100");
            Online("BAW12", "B738", false);

            // Matching the callsign ignores case; "BAW123" does not count as BAW12 and gives no
            // line.
            broker.Radio("EGLL_TWR", "baw12 climb FL100");
            Assert.Equal(Relayed("EGLL_TWR", "baw12 climb FL100", "radio"), companion.Next());
            broker.Radio("EGLL_TWR", "BAW123 descend");
            // "All stations" is relayed from EGLL_TWR but not from DLH4, whose line never shows
            // up, and anything from UNICOM is relayed.
            broker.Radio("EGLL_TWR", "All stations, QNH 1013");
            Assert.Equal(Relayed("EGLL_TWR", "All stations, QNH 1013", "radio"), companion.Next());
            broker.Radio("DLH4", "all stations, going around");
            broker.Radio("UNICOM", "ramp closed");
            Assert.Equal(Relayed("UNICOM", "ramp closed", "radio"), companion.Next());
        }

        [Fact]
        public void Broadcasts_UseTheirChannelAndNameABlankSender() {
            // An empty sender is named BROADCAST.
            broker.Broadcast("", "Server restart");
            Assert.Equal(Relayed("BROADCAST", "Server restart", "broadcast"), companion.Next());
            broker.Broadcast("SUP1", "Welcome");
            Assert.Equal(Relayed("SUP1", "Welcome", "broadcast"), companion.Next());
        }

        [Fact]
        public void PrivateMessageCommand_SendsUnescapedTextOnlyWithACallsign() {
            // A command without a callsign makes no call; the first call taken comes from the
            // second command.
            companion.Send("{\"type\":\"privateMessage\",\"message\":\"orphan\"}");
            companion.Send("{\"type\":\"privateMessage\",\"callsign\":\"EGLL_TWR\",\"message\":\"say \\\"hi\\\"\\nnow\"}");
            // The JSON escapes are undone before sending, giving a real quote and newline.
            Assert.Equal("SendPrivateMessage EGLL_TWR say \"hi\"\nnow", companion.NextCall());
        }

        [Fact]
        public void DisconnectCommand_ReportsTheBrokersAnswer() {
            companion.Send("{\"type\":\"networkDisconnect\"}");
            Assert.Equal("RequestDisconnect", companion.NextCall());
            Assert.Equal("{\"type\":\"networkDisconnectResult\",\"ok\":true}", companion.Next());

            // A NotConnectedException, matched by name, is answered with an error text instead of
            // ok.
            broker.Failure = new NotConnectedException();
            companion.Send("{\"type\":\"networkDisconnect\"}");
            Assert.Equal("RequestDisconnect", companion.NextCall());
            Assert.Equal("{\"type\":\"networkDisconnectResult\",\"ok\":false,\"error\":\"You're already disconnected from the network.\"}", companion.Next());
        }

        [Fact]
        public void ConnectCommand_ReusesTheLastFullConnect() {
            // Neither a connect with an empty callsign nor an observer connect is stored for
            // reuse; both get Refused.
            Online("", "", false);
            companion.Send("{\"type\":\"networkConnect\"}");
            Assert.Equal(Refused, companion.Next());
            Online("BAW12", "B738", true);
            companion.Send("{\"type\":\"networkConnect\"}");
            Assert.Equal(Refused, companion.Next());

            // After a full connect, the command reuses its callsign and type code, with the SELCAL
            // as null.
            Online("BAW12", "B738", false);
            companion.Send("{\"type\":\"networkConnect\"}");
            Assert.Equal("RequestConnect BAW12 B738 null", companion.NextCall());
            Assert.Equal("{\"type\":\"networkConnectResult\",\"ok\":true}", companion.Next());
        }
    }
}
