/*
 * Implements a BepInEx log listener that filters and queues log lines from any thread, plus a
 * per-frame Update that sends the queue to the host through Net at up to 20 lines per second. The
 * queue is guarded by a lock, and a thread-static flag stops lines produced during queuing or
 * sending from being queued again. On the host, incoming lines are written under the sender's
 * Steam name when receiving is enabled. Init must run first, since it binds the settings, creates
 * the remote source and registers both the listener and the message handler.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Steamworks;
using UnityEngine;

namespace BonkWithFriends.Fixes
{
    // Forwards warnings, errors and fatals from every log source, plus every line this plugin
    // writes. A client queues them and sends them to the host at a limited rate; the host
    // writes them into a separate log source, so a forwarded line is never re-forwarded.
    // When the queue overflows, lines are dropped and counted, and the next line sent says
    // how many were lost.
    internal sealed class RemoteLogs : ILogListener
    {
        private const int MaxLinesPerSecond = 20;
        /// <summary>
        /// Longer lines are cut and end with an ellipsis, so a queued line has at most 501
        /// characters.
        /// </summary>
        private const int MaxLineLength = 500;

        private static ConfigEntry<bool> _send;
        private static ConfigEntry<bool> _receive;

        private static readonly Queue<string> Outbox = new();
        private static readonly object OutboxLock = new();
        private static ManualLogSource _remoteLog;
        private static float _windowStart;
        private static int _sentInWindow;
        private static int _dropped;

        /// <summary>
        /// Per-thread recursion guard: a log call made while this thread is queuing or sending
        /// returns at once.
        /// </summary>
        [ThreadStatic]
        private static bool _inLogEvent;

        internal static void Init(ConfigFile config)
        {
            _send = config.Bind("Diagnostics", "SendLogsToHost", true, "As a client, send warnings, errors and this plugin's log lines to the host's log.");
            _receive = config.Bind("Diagnostics", "ReceiveLogs", true, "As the host, write the clients' log lines into your own LogOutput.log.");
            _remoteLog = BepInEx.Logging.Logger.CreateLogSource("BWF Fixes Remote");
            BepInEx.Logging.Logger.Listeners.Add(new RemoteLogs());
            Net.On("log", OnRemoteLog);
        }

        /// <summary>
        /// Accepts every level; the real filtering happens in LogEvent.
        /// </summary>
        public LogLevel LogLevelFilter => LogLevel.Debug | LogLevel.Info | LogLevel.Warning
            | LogLevel.Error | LogLevel.Fatal | LogLevel.Message;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (_inLogEvent || !_send.Value) return;
            if (sender == _remoteLog) return;
            // Warnings and worse from every source; every level from this plugin.
            if (!ReferenceEquals(eventArgs.Source, Plugin.Logger)
                && (eventArgs.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0)
                return;

            _inLogEvent = true;
            try
            {
                // Format is Level:Source] text; the host adds the opening bracket when it writes
                // the line.
                string line = $"{eventArgs.Level}:{eventArgs.Source.SourceName}] {eventArgs.Data}";
                if (line.Length > MaxLineLength) line = line.Substring(0, MaxLineLength) + "…";
                // LogEvent can run on any thread, so the queue is only touched under the lock;
                // while 200 lines are waiting, new ones are discarded and counted.
                lock (OutboxLock)
                    if (Outbox.Count < 200) Outbox.Enqueue(line);  // The oldest lines already say what went wrong.
                    else _dropped++;
            }
            finally
            {
                _inLogEvent = false;
            }
        }

        public void Dispose() { }

        internal static void Update()
        {
            // When not a client nothing is sent and the queue is emptied.
            if (!Bwf.IsClient)
            {
                lock (OutboxLock) Outbox.Clear();
                return;
            }

            // The counter resets once at least a second has passed since the window started.
            if (Time.unscaledTime - _windowStart >= 1f) { _windowStart = Time.unscaledTime; _sentInWindow = 0; }

            while (true)
            {
                string line;
                lock (OutboxLock)
                {
                    if (Outbox.Count == 0) break;
                    // At the limit the oldest lines beyond 150 are discarded and counted, e.g. 180
                    // queued leaves 150 and adds 30 to the dropped count.
                    if (_sentInWindow >= MaxLinesPerSecond)
                    {
                        _dropped += Outbox.Count > 150 ? Outbox.Count - 150 : 0;
                        while (Outbox.Count > 150) Outbox.Dequeue();
                        break;
                    }
                    line = Outbox.Dequeue();
                }
                _sentInWindow++;
                // The count rides on the next sent line, e.g. "(30 lines dropped) Warning:...",
                // then resets.
                if (_dropped > 0) { line = $"({_dropped} lines dropped) " + line; _dropped = 0; }

                _inLogEvent = true;  // Lines logged while sending are not queued again.
                try { Net.Send("log", line); }
                finally { _inLogEvent = false; }
            }
        }

        private static void OnRemoteLog(ulong sender, string line)
        {
            if (!Bwf.IsHost || !_receive.Value) return;
            string name = SteamFriends.GetFriendPersonaName(new CSteamID(sender));
            // A client line "Warning:Src] text" appears here as "[Remote name] [Warning:Src]
            // text".
            _remoteLog.LogInfo($"[Remote {name}] [{line}");
        }
    }
}
