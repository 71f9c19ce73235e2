// Part of the working replacement for the shared-dictionary library that the windows use: a
// dictionary shared over TCP through stubs/SharedDictionaryServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace GroupLab.Networking
{
    public enum ConnectionStatus
    {
        Closed,
        Connecting,
        Open
    }

    public class DisconnectedEventArgs : EventArgs
    {
        internal DisconnectedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        /// <summary>
        /// Set by a handler to have the dictionary connect again after a short pause.
        /// </summary>
        public bool Retry { get; set; }
    }

    public class SharedDictionaryEntry
    {
        internal SharedDictionaryEntry(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// A local copy of the dictionary NAME on the server named by Url, "tcp://HOST:NAME". Events
    /// are raised on the connection's own thread.
    /// </summary>
    public class SharedDictionary
    {
        private const int RetryDelay = 1000;

        private readonly object sync = new object();

        private Dictionary<string, object> entries = new Dictionary<string, object>();

        private readonly List<Subscription> subscriptions = new List<Subscription>();

        private TcpClient client;

        private BinaryWriter writer;

        /// <summary>
        /// Counts each Open and Close, so that a connection thread of an earlier one stays quiet.
        /// </summary>
        private int session;

        public string Url { get; set; }

        public ConnectionStatus Status { get; private set; }

        public event EventHandler Connected;

        public event EventHandler Opened;

        public event EventHandler Closed;

        public event EventHandler<DisconnectedEventArgs> Disconnected;

        /// <summary>
        /// Sends the value to the server; the local copy changes when the server reports it back.
        /// </summary>
        public object this[string key]
        {
            set
            {
                lock (sync)
                {
                    // The windows write only while the dictionary is open.
                    if (writer == null)
                    {
                        return;
                    }
                    try
                    {
                        writer.Write(key);
                        Wire.WriteValue(writer, value);
                    }
                    catch (IOException)
                    {
                        // The connection thread sees the loss too and raises Disconnected.
                    }
                }
            }
        }

        public bool Contains(string key)
        {
            lock (sync)
            {
                return entries.ContainsKey(key);
            }
        }

        public SharedDictionaryEntry GetEntry(string key)
        {
            lock (sync)
            {
                object value;
                return entries.TryGetValue(key, out value) ? new SharedDictionaryEntry(value) : null;
            }
        }

        /// <summary>
        /// Returns at once; the connection is made on its own thread.
        /// </summary>
        public void Open()
        {
            int current;
            lock (sync)
            {
                current = ++session;
                Status = ConnectionStatus.Connecting;
            }
            Thread thread = new Thread(() => Run(current));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Close()
        {
            TcpClient old;
            lock (sync)
            {
                session++;
                Status = ConnectionStatus.Closed;
                old = client;
                client = null;
                writer = null;
            }
            if (old != null)
            {
                old.Dispose();
            }
            EventHandler handler = Closed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        internal void Subscribe(Subscription subscription)
        {
            lock (sync)
            {
                if (!subscriptions.Contains(subscription))
                {
                    subscriptions.Add(subscription);
                }
            }
        }

        private void Run(int current)
        {
            while (true)
            {
                DisconnectedEventArgs args;
                try
                {
                    string url = Url;
                    int colon = url.LastIndexOf(':');
                    if (!url.StartsWith("tcp://") || colon <= "tcp://".Length)
                    {
                        throw new FormatException("The URL " + url + " is not of the form tcp://HOST:NAME.");
                    }
                    using (TcpClient tcp = new TcpClient())
                    {
                        lock (sync)
                        {
                            if (current != session)
                            {
                                return;
                            }
                            client = tcp;
                        }
                        tcp.Connect(url.Substring("tcp://".Length, colon - "tcp://".Length), Wire.Port);
                        Raise(current, Connected);
                        BinaryWriter output = new BinaryWriter(tcp.GetStream());
                        BinaryReader input = new BinaryReader(tcp.GetStream());
                        output.Write(url.Substring(colon + 1));
                        Dictionary<string, object> received = new Dictionary<string, object>();
                        for (int count = input.ReadInt32(); count > 0; count--)
                        {
                            received[input.ReadString()] = Wire.ReadValue(input);
                        }
                        lock (sync)
                        {
                            if (current != session)
                            {
                                return;
                            }
                            entries = received;
                            writer = output;
                            Status = ConnectionStatus.Open;
                        }
                        Raise(current, Opened);
                        while (true)
                        {
                            Receive(input);
                        }
                    }
                }
                catch (Exception e)
                {
                    args = new DisconnectedEventArgs(e.Message);
                }
                lock (sync)
                {
                    if (current != session)
                    {
                        return;
                    }
                    client = null;
                    writer = null;
                }
                EventHandler<DisconnectedEventArgs> handler = Disconnected;
                if (handler != null)
                {
                    handler(this, args);
                }
                lock (sync)
                {
                    if (current != session)
                    {
                        return;
                    }
                    Status = args.Retry ? ConnectionStatus.Connecting : ConnectionStatus.Closed;
                }
                if (!args.Retry)
                {
                    return;
                }
                Thread.Sleep(RetryDelay);
            }
        }

        /// <summary>
        /// Reads one change from the server, updates the local copy and then notifies the
        /// subscriptions whose pattern matches the key.
        /// </summary>
        private void Receive(BinaryReader input)
        {
            bool added = input.ReadBoolean();
            string key = input.ReadString();
            object value = Wire.ReadValue(input);
            List<Subscription> matching;
            lock (sync)
            {
                entries[key] = value;
                matching = subscriptions.FindAll(s => s.Matches(this, key));
            }
            SubscriptionEventArgs e = new SubscriptionEventArgs(
                added ? SubscriptionNotification.Add : SubscriptionNotification.Change, key, value);
            foreach (Subscription subscription in matching)
            {
                subscription.Notify(e);
            }
        }

        private void Raise(int current, EventHandler handler)
        {
            lock (sync)
            {
                if (current != session)
                {
                    return;
                }
            }
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
