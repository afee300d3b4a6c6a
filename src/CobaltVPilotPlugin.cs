/*
 * Runs as a plugin that relays network messages and connection state from the broker to a
 * companion process listening on a loopback TCP port, as one hand-built JSON object per line. It
 * also carries out the connect, disconnect and private-message commands that the companion sends
 * back. Initialize subscribes to the broker events and starts a background thread that keeps
 * reconnecting to that port. While a connection lives, the shared writer field holds its stream
 * writer, and every outgoing line goes through SendLine under writerLock. Radio traffic is
 * filtered using the callsign captured on the last network-connected event, and connect commands
 * reuse that event's callsign, type code and SELCAL.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace Cobalt.VPilot {
    // Bridges vPilot messages to Cobalt over a local TCP socket (JSON lines).
    public class CobaltVPilotPlugin : IPlugin {
        /// <summary>
        /// Loopback port the connection loop dials; the companion has to listen here for anything
        /// to be relayed.
        /// </summary>
        private const int BridgePort = 52180;

        /// <summary>
        /// Assigned in Initialize before the connection thread starts, so command handling on that
        /// thread always finds it set.
        /// </summary>
        private IBroker broker;
        private Thread connectionThread;
        /// <summary>
        /// Checked before each connection attempt and between received lines; volatile so the loop
        /// thread sees a change made on another thread.
        /// </summary>
        private volatile bool running = true;

        /// <summary>
        /// Guards writer, because broker event threads and the connection thread all write through
        /// SendLine while the loop swaps the writer in and out.
        /// </summary>
        private readonly object writerLock = new object();
        /// <summary>
        /// Null whenever no companion connection is live; SendLine then drops lines rather than
        /// queueing them.
        /// </summary>
        private StreamWriter writer;

        public string Name {
            get { return "Cobalt Companion"; }
        }

        public void Initialize(IBroker broker) {
            this.broker = broker;
            broker.PrivateMessageReceived += OnPrivateMessageReceived;
            broker.RadioMessageReceived += OnRadioMessageReceived;
            broker.BroadcastMessageReceived += OnBroadcastMessageReceived;
            broker.NetworkConnected += OnNetworkConnected;
            broker.NetworkDisconnected += OnNetworkDisconnected;

            // IsBackground lets the process exit without joining this thread, which otherwise
            // sleeps or blocks in ReadLine indefinitely.
            connectionThread = new Thread(ConnectionLoop) { IsBackground = true };
            connectionThread.Start();
        }

        private void OnPrivateMessageReceived(object sender, PrivateMessageReceivedEventArgs e) {
            if (e == null) return;

            // Private messages take the default "private" channel.
            ForwardIncoming(e.From, e.Message);
        }

        private void OnRadioMessageReceived(object sender, RadioMessageReceivedEventArgs e) {
            if (e == null) return;

            // Nulls become empty strings so the filter and the forwarder start from the same
            // values.
            string rawFrom = e.From ?? string.Empty;
            string rawMessage = e.Message ?? string.Empty;

            // Let system stations through, but drop frequency chatter
            // addressed to somebody else.
            if (!ShouldRelayRadio(rawFrom, rawMessage)) return;

            // The raw values are passed on because ForwardIncoming normalises them again itself;
            // ShouldRelayRadio only worked on its own copies.
            ForwardIncoming(rawFrom, rawMessage, "radio");
        }

        private void OnBroadcastMessageReceived(object sender, BroadcastMessageReceivedEventArgs e) {
            if (e == null) return;

            // A blank sender becomes BROADCAST, which NormalizeIncoming treats as generic, so a
            // station prefix in the text can still replace it.
            ForwardIncoming(string.IsNullOrWhiteSpace(e.From) ? "BROADCAST" : e.From, e.Message, "broadcast");
        }

        /// <summary>
        /// All three channels go out with type privateMessage and differ only in the channel field.
        /// For example, sender "" with text "UNICOM: hello" becomes from "UNICOM", message "hello".
        /// Text that is empty after trimming is dropped, and an empty sender becomes MESSAGE.
        /// </summary>
        private void ForwardIncoming(string rawFrom, string rawMessage, string channel = "private") {
            string from = rawFrom ?? string.Empty;
            string message = rawMessage ?? string.Empty;

            NormalizeIncoming(ref from, ref message);

            if (message.Length == 0) return;
            if (from.Length == 0) from = "MESSAGE";

            // channel is appended without escaping; the callers only pass the literals "private",
            // "radio" and "broadcast".
            SendLine("{\"type\":\"privateMessage\",\"from\":\"" + JsonEscape(from) +
                     "\",\"message\":\"" + JsonEscape(message) +
                     "\",\"channel\":\"" + channel + "\"}");
        }

        /// <summary>
        /// Nothing is relayed while the network is down. The ref normalisation only rewrites this
        /// method's parameters, not the caller's strings. An "ALL STATIONS" call from "EGLL_TWR"
        /// passes, but the same call from "BAW123" is dropped.
        /// </summary>
        private bool ShouldRelayRadio(string from, string message) {
            if (!networkConnected) return false;

            NormalizeIncoming(ref from, ref message);

            if (IsSystemStation(from)) return true;

            if (AddressesAllStations(message)) {
                return LooksLikeController(from);
            }

            // With no callsign captured yet, MentionsCallsign returns false, so directed chatter
            // is dropped.
            return MentionsCallsign(message, ownCallsign);
        }

        /// <summary>
        /// Whole-word, case-insensitive search. Callsign "DAL12" in "DAL123 climb" is rejected
        /// because '3' follows, and the search resumes after it; in "dal12, climb" it matches
        /// because ',' is not a letter or digit.
        /// </summary>
        private static bool MentionsCallsign(string message, string callsign) {
            if (string.IsNullOrEmpty(callsign) || string.IsNullOrEmpty(message)) return false;

            int index = 0;
            while ((index = message.IndexOf(callsign, index, StringComparison.OrdinalIgnoreCase)) >= 0) {
                int end = index + callsign.Length;
                bool leftOk = index == 0 || !char.IsLetterOrDigit(message[index - 1]);
                bool rightOk = end >= message.Length || !char.IsLetterOrDigit(message[end]);
                if (leftOk && rightOk) return true;
                index = end;
            }

            return false;
        }

        // "All stations" calls are relevant when they come from a controller
        // position.
        private static bool AddressesAllStations(string message) {
            // Plain substring test, so the phrase counts anywhere in the text.
            string upper = (message ?? string.Empty).ToUpperInvariant();
            return upper.Contains("ALL STATIONS") || upper.Contains("ALL AIRCRAFT");
        }

        /// <summary>
        /// Exact match after upper-casing. BROADCAST and MESSAGE are included because the broadcast
        /// handler and ForwardIncoming use them as fallback senders.
        /// </summary>
        private static bool IsSystemStation(string from) {
            switch ((from ?? string.Empty).ToUpperInvariant()) {
                case "AUTO_ATC":
                case "AUTOATC":
                case "AUTO-ATC":
                case "GENERAL":
                case "UNICOM":
                case "GUARD":
                case "BROADCAST":
                case "MESSAGE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// "EGLL_TWR" matches through the underscore list, and "LONCTR" matches through the suffix
        /// test. DEL, ATIS and OBS are only recognised in the underscore form.
        /// </summary>
        private static bool LooksLikeController(string from) {
            string upper = (from ?? string.Empty).ToUpperInvariant();
            if (upper.Length == 0) return false;

            string[] positions = { "_TWR", "_GND", "_APP", "_DEP", "_CTR", "_FSS", "_DEL", "_ATIS", "_OBS" };
            foreach (string position in positions) {
                if (upper.Contains(position)) return true;
            }

            return upper.EndsWith("TWR") || upper.EndsWith("GND") || upper.EndsWith("APP") ||
                   upper.EndsWith("DEP") || upper.EndsWith("CTR") || upper.EndsWith("FSS");
        }

        private static void NormalizeIncoming(ref string from, ref string message) {
            // Asterisks are stripped from both ends of the sender, so "*UNICOM*" becomes "UNICOM".
            from = (from ?? string.Empty).Trim().Trim('*');
            message = (message ?? string.Empty).Trim();

            if (message.Length == 0) return;

            string upper = message.ToUpperInvariant();
            // Only these five names are tried as text prefixes; the hyphenated AUTO-ATC is handled
            // on the sender only.
            string[] systemStations = { "AUTO_ATC", "AUTOATC", "GENERAL", "UNICOM", "GUARD" };

            // A generic sender with a station prefix in the message text is
            // folded into a real sender.
            string fromUpper = from.Replace(" ", "_").ToUpperInvariant();
            // The comparison uses the underscored, upper-cased form, so a sender of "message" or
            // "Server" also counts as generic.
            bool fromIsGeneric = from.Length == 0 ||
                                 fromUpper == "MESSAGE" ||
                                 fromUpper == "BROADCAST" ||
                                 fromUpper == "SERVER";

            if (fromIsGeneric) {
                foreach (string station in systemStations) {
                    // The unseparated spelling maps to AUTO_ATC, so both forms yield the same
                    // sender.
                    string stationCanonical = station == "AUTOATC" ? "AUTO_ATC" : station;

                    // AUTO_ATC: ...
                    string prefixColon = station + ":";
                    // [AUTO_ATC] ... or [AUTO_ATC]: ...
                    string prefixBracket = "[" + station + "]";
                    // Third form: "*UNICOM*: text".
                    string prefixAsterisk = "*" + station + "*:";

                    // The prefix is tested on upper but cut from message; invariant upper-casing
                    // maps char for char, so the lengths line up.
                    if (upper.StartsWith(prefixColon)) {
                        from = stationCanonical;
                        message = message.Substring(prefixColon.Length).TrimStart();
                        // Returning here skips the alias pass below; the sender is already
                        // canonical.
                        return;
                    }
                    if (upper.StartsWith(prefixBracket)) {
                        from = stationCanonical;
                        // Spaces and colons are trimmed, so "[UNICOM]: hi" and "[UNICOM] hi" both
                        // give "hi".
                        message = message.Substring(prefixBracket.Length).TrimStart(' ', ':');
                        return;
                    }
                    if (upper.StartsWith(prefixAsterisk)) {
                        from = stationCanonical;
                        message = message.Substring(prefixAsterisk.Length).TrimStart();
                        return;
                    }
                }
            }

            // Normalise obvious system-station aliases on the From field too.
            if (from.Length > 0) {
                // Every non-empty sender leaves upper-cased with spaces turned to underscores:
                // "freq general" becomes FREQ_GENERAL and then GENERAL, and "bAW123" becomes
                // "BAW123".
                string fromNorm = from.Trim('*').Replace(" ", "_").ToUpperInvariant();
                if (fromNorm == "AUTOATC" || fromNorm == "AUTO-ATC") fromNorm = "AUTO_ATC";
                if (fromNorm == "GEN" || fromNorm == "FREQ_GENERAL") fromNorm = "GENERAL";
                from = fromNorm;
            }
        }

        private void OnNetworkConnected(object sender, NetworkConnectedEventArgs e) {
            networkConnected = true;
            // The null-conditional reads tolerate null event args. ObserverMode is compared to
            // true so that a null result counts as false.
            ownCallsign = e?.Callsign ?? string.Empty;
            lastTypeCode = e?.TypeCode ?? string.Empty;
            lastSelcalCode = e?.SelcalCode ?? string.Empty;
            lastObserverMode = e?.ObserverMode == true;
            // If no companion is connected this line is dropped, but the loop sends status again
            // after each hello.
            SendNetworkStatus();
        }

        private void OnNetworkDisconnected(object sender, EventArgs e) {
            // The callsign and the other captured details are kept, so status still names the
            // callsign and a later connect command can reuse them.
            networkConnected = false;
            SendNetworkStatus();
        }

        private void ConnectionLoop() {
            while (running) {
                TcpClient client = null;

                try {
                    client = new TcpClient();
                    // Connect throws when nothing listens; the catch below absorbs it and the loop
                    // retries after the pause.
                    client.Connect("127.0.0.1", BridgePort);

                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    using (StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }) {
                        // The writer is published only after all three streams exist, so SendLine
                        // never sees a half-built connection.
                        lock (writerLock) {
                            writer = streamWriter;
                        }

                        // Hello and then status are sent on every (re)connect, so the companion
                        // always learns the current state.
                        SendLine("{\"type\":\"hello\",\"client\":\"vpilot\",\"version\":\"1.4.1\"}");
                        SendNetworkStatus();

                        string line;
                        // ReadLine returns null when the peer closes; the using blocks then
                        // dispose the streams and finally clears the writer.
                        while (running && (line = reader.ReadLine()) != null) {
                            HandleLine(line);
                        }
                    }
                } catch {
                    // Cobalt is not running or the socket dropped; retry.
                } finally {
                    // Clearing under the lock stops other threads from writing to this connection
                    // once it is gone.
                    lock (writerLock) {
                        writer = null;
                    }

                    if (client != null) {
                        try { client.Close(); } catch { }
                    }
                }

                // A fixed five-second wait follows every attempt, whether it failed or ended
                // normally.
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Callers never see an exception. A failed write nulls the writer, so later lines are
        /// dropped until the loop installs a new one.
        /// </summary>
        private void SendLine(string line) {
            lock (writerLock) {
                if (writer == null) return;

                try {
                    writer.WriteLine(line);
                } catch {
                    writer = null;
                }
            }
        }

        private void SendNetworkStatus() {
            // The volatile field is read once, so the emptiness check and the appended value
            // agree. Output looks like {"type":"network","connected":true,"callsign":"BAW123"}.
            string callsign = ownCallsign;
            string json = "{\"type\":\"network\",\"connected\":" + (networkConnected ? "true" : "false");
            if (!string.IsNullOrEmpty(callsign)) {
                json += ",\"callsign\":\"" + JsonEscape(callsign) + "\"";
            }
            json += "}";
            SendLine(json);
        }

        /// <summary>
        /// Detects commands by substring, not by parsing JSON. The disconnect check comes first.
        /// "\"networkConnect\"" with its quotes cannot match inside "networkDisconnect" anyway,
        /// but the order keeps this explicit.
        /// </summary>
        private void HandleLine(string line) {
            if (line.Contains("\"networkDisconnect\"")) {
                TryNetworkDisconnect();
                return;
            }

            if (line.Contains("\"networkConnect\"")) {
                TryNetworkConnect();
                return;
            }

            // Any other line is ignored.
            if (!line.Contains("\"privateMessage\"")) return;

            // The lookup needs "callsign":" written with no space after the colon, so the
            // companion has to serialise compactly.
            string callsign = ExtractJsonString(line, "callsign");
            string message = ExtractJsonString(line, "message");
            if (string.IsNullOrEmpty(callsign) || string.IsNullOrEmpty(message)) return;

            try {
                // A successful send produces no result line; only failures are reported.
                broker.SendPrivateMessage(callsign, message);
            } catch (Exception exception) {
                // vPilot may not be in a state to send private messages; the companion is told why.
                SendResult("privateMessageResult", false, FailureDetail(exception, "vPilot could not send the message. Send it from the vPilot window."));
            }
        }

        // Broker calls are marshalled to the WPF thread when a dispatcher is
        // available; otherwise they run right here.
        private void TryNetworkDisconnect() {
            try {
                RunOnUiThread(RequestBrokerDisconnect);
                // Dispatcher.Invoke runs synchronously, so ok is sent only after the broker call
                // has returned without throwing.
                SendLine("{\"type\":\"networkDisconnectResult\",\"ok\":true}");
            } catch (Exception exception) {
                SendResult("networkDisconnectResult", false, FailureDetail(exception, "vPilot could not disconnect. Disconnect from the vPilot window."));
            }
        }

        private void TryNetworkConnect() {
            // The volatile fields are copied to locals so the check and the lambda use one
            // consistent snapshot.
            string callsign = ownCallsign;
            string typeCode = lastTypeCode;

            // An observer session, or no earlier connect with both a callsign and a type code,
            // means there is nothing to reconnect with.
            if (lastObserverMode || string.IsNullOrEmpty(callsign) || string.IsNullOrEmpty(typeCode)) {
                SendResult("networkConnectResult", false, "Connect once from the vPilot window. After that, Cobalt can reconnect you.");
                return;
            }

            try {
                string selcal = lastSelcalCode;
                RunOnUiThread(() => RequestBrokerConnect(callsign, typeCode, selcal));
                SendLine("{\"type\":\"networkConnectResult\",\"ok\":true}");
            } catch (Exception exception) {
                SendResult("networkConnectResult", false, FailureDetail(exception, "vPilot could not connect. Connect from the vPilot window."));
            }
        }

        /// <summary>
        /// NoInlining keeps the broker call in its own method. If the host lacks that member, the
        /// MissingMethodException raised when this method is compiled lands inside the caller's
        /// try, where FailureDetail turns it into an update hint.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RequestBrokerDisconnect() {
            broker.RequestDisconnect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RequestBrokerConnect(string callsign, string typeCode, string selcalCode) {
            // An empty SELCAL is passed as null rather than "".
            broker.RequestConnect(callsign, typeCode, string.IsNullOrEmpty(selcalCode) ? null : selcalCode);
        }

        /// <summary>
        /// Finds the WPF dispatcher by reflection, so there is no compile-time reference to
        /// PresentationFramework. The first such assembly ends the search even if it yields no
        /// dispatcher, and any reflection error falls back to running the action directly.
        /// </summary>
        private static void RunOnUiThread(Action action) {
            object dispatcher = null;

            try {
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (assembly.GetName().Name != "PresentationFramework") continue;

                    Type applicationType = assembly.GetType("System.Windows.Application");
                    System.Reflection.PropertyInfo currentProperty = applicationType == null
                        ? null
                        : applicationType.GetProperty("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    object application = currentProperty == null
                        ? null
                        : currentProperty.GetValue(null, null);
                    System.Reflection.PropertyInfo dispatcherProperty = application == null
                        ? null
                        : application.GetType().GetProperty("Dispatcher");

                    dispatcher = dispatcherProperty == null
                        ? null
                        : dispatcherProperty.GetValue(application, null);
                    break;
                }
            } catch {
                dispatcher = null;
            }

            if (dispatcher != null) {
                Type dispatcherType = dispatcher.GetType();
                System.Reflection.MethodInfo checkAccess = dispatcherType.GetMethod("CheckAccess", Type.EmptyTypes);
                System.Reflection.MethodInfo invoke = dispatcherType.GetMethod("Invoke", new Type[] { typeof(Delegate), typeof(object[]) });
                // A missing CheckAccess counts as off the UI thread. When on the UI thread, or
                // when Invoke cannot be found, the action runs inline below.
                bool uiThread = checkAccess != null && (bool)checkAccess.Invoke(dispatcher, null);

                if (!uiThread && invoke != null) {
                    try {
                        // Reflection wraps whatever the action throws in
                        // TargetInvocationException; the inner exception is rethrown so callers
                        // see the broker's own error.
                        invoke.Invoke(dispatcher, new object[] { action, new object[0] });
                    } catch (System.Reflection.TargetInvocationException exception) {
                        throw exception.InnerException ?? exception;
                    }
                    return;
                }
            }

            action();
        }

        /// <summary>
        /// Unwraps any chain of TargetInvocationException and matches on the type name, because
        /// those exception types are never referenced here. An unrecognised exception with a blank
        /// message yields the fallback text.
        /// </summary>
        private static string FailureDetail(Exception ex, string fallback) {
            Exception inner = ex;
            while (inner is System.Reflection.TargetInvocationException && inner.InnerException != null) {
                inner = inner.InnerException;
            }

            if (inner is MissingMethodException) {
                return "Update vPilot to use this from Cobalt. " + fallback;
            }

            string type = inner.GetType().Name;
            if (type == "NotConnectedException") return "You're already disconnected from the network.";
            if (type == "AlreadyConnectedException") return "You're already connected to the network.";
            if (type == "SimNotReadyException") return "vPilot isn't connected to the sim yet. Load into a flight, then try again.";
            return string.IsNullOrWhiteSpace(inner.Message) ? fallback : inner.Message;
        }

        private void SendResult(string type, bool ok, string error) {
            // type is inserted unescaped; callers only pass fixed result-type literals. error is
            // written only for failures.
            string json = "{\"type\":\"" + type + "\",\"ok\":" + (ok ? "true" : "false");
            if (!ok) {
                json += ",\"error\":\"" + JsonEscape(error) + "\"";
            }
            json += "}";
            SendLine(json);
        }

        private static string ExtractJsonString(string json, string key) {
            string marker = "\"" + key + "\":\"";
            int start = json.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) return null;

            start += marker.Length;
            StringBuilder builder = new StringBuilder();

            for (int i = start; i < json.Length; i++) {
                char chr = json[i];
                if (chr == '\\' && i + 1 < json.Length) {
                    i++;
                    switch (json[i]) {
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            // Four hex digits must follow the u; otherwise the else branch appends
                            // a literal 'u'.
                            if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out int code)) {
                                builder.Append((char)code);
                                i += 4;
                            } else {
                                builder.Append(json[i]);
                            }
                            break;
                        default: builder.Append(json[i]); break;
                    }
                    continue;
                }
                if (chr == '"') break;
                builder.Append(chr);
            }

            return builder.ToString();
        }

        private static string JsonEscape(string value) {
            StringBuilder builder = new StringBuilder(value.Length + 8);

            foreach (char chr in value) {
                switch (chr) {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (chr < 0x20) {
                            builder.Append("\\u").Append(((int)chr).ToString("x4"));
                        } else {
                            builder.Append(chr);
                        }
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Written by the network events on broker threads and read by the connection thread;
        /// volatile gives each field visibility, though they are read one at a time.
        /// </summary>
        private volatile string ownCallsign = string.Empty;
        private volatile string lastTypeCode = string.Empty;
        private volatile string lastSelcalCode = string.Empty;
        /// <summary>
        /// While false, ShouldRelayRadio rejects all radio traffic.
        /// </summary>
        private volatile bool networkConnected = false;
        private volatile bool lastObserverMode = false;
    }
}
