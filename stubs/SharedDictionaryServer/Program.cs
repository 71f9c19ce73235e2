// A working replacement for the shared-dictionary server that the windows connect to. It holds
// one table of entries for each dictionary NAME and sends every change to all the clients of
// that dictionary. The port and the value encoding come from GroupLab.Networking's Wire.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using GroupLab.Networking;

namespace SharedDictionaryServer
{
    class Program
    {
        /// <summary>
        /// The entries of each dictionary NAME. Locking this also guards the clients.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> tables =
            new Dictionary<string, Dictionary<string, object>>();

        private static readonly Dictionary<string, List<BinaryWriter>> clients =
            new Dictionary<string, List<BinaryWriter>>();

        static void Main(string[] args)
        {
            // Create listens on all interfaces, IPv4 and IPv6 alike.
            TcpListener listener = TcpListener.Create(Wire.Port);
            listener.Start();
            Console.WriteLine("Shared dictionary server listening on all interfaces at port " + Wire.Port + "; Ctrl+C stops it.");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            BinaryWriter writer = new BinaryWriter(client.GetStream());
            List<BinaryWriter> peers = null;
            try
            {
                string name = reader.ReadString();
                Dictionary<string, object> table;
                lock (tables)
                {
                    if (!tables.TryGetValue(name, out table))
                    {
                        table = new Dictionary<string, object>();
                        tables[name] = table;
                        clients[name] = new List<BinaryWriter>();
                    }
                    writer.Write(table.Count);
                    foreach (KeyValuePair<string, object> entry in table)
                    {
                        writer.Write(entry.Key);
                        Wire.WriteValue(writer, entry.Value);
                    }
                    peers = clients[name];
                    peers.Add(writer);
                }
                while (true)
                {
                    string key = reader.ReadString();
                    object value = Wire.ReadValue(reader);
                    lock (tables)
                    {
                        bool added = !table.ContainsKey(key);
                        table[key] = value;
                        foreach (BinaryWriter peer in peers)
                        {
                            try
                            {
                                peer.Write(added);
                                peer.Write(key);
                                Wire.WriteValue(peer, value);
                            }
                            catch (IOException)
                            {
                                // That peer's own thread drops it.
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                lock (tables)
                {
                    if (peers != null)
                    {
                        peers.Remove(writer);
                    }
                }
                client.Dispose();
            }
        }
    }
}
