// Stand-in for the Lightstreamer Server (its metadata, data and notification adapter ports) and for the two feed
// sources (the realtime parser and the delayer), on 127.0.0.1 at the adapter's default ports.
// It prints each line that the adapter sends, prefixed by the port's role, and sends the commands read from standard input:
// "realtime <json>" or "delay <json>" to that feed, Subscribe|... and Unsubscribe|... to the data port, any other line to the metadata port.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class LightstreamerServer
{
  static readonly ConcurrentDictionary<string, StreamWriter> writers = new ConcurrentDictionary<string, StreamWriter>();
  static readonly SemaphoreSlim replies = new SemaphoreSlim(0);

  public static void Main(string[] args)
  {
    Listen("meta", 6663);
    Listen("data", 6661);
    Listen("notify", 6662);
    Listen("realtime", 4000);
    Listen("delay", 4001);

    string line;
    while ((line = Console.ReadLine()) != null)
    {
      if (line.Trim().Length == 0) continue;
      string role = "meta";
      if (line.StartsWith("realtime ") || line.StartsWith("delay "))
      {
        role = line.Substring(0, line.IndexOf(' '));
        line = line.Substring(role.Length + 1);
      }
      else if (line.StartsWith("Subscribe|") || line.StartsWith("Unsubscribe|"))
      {
        role = "data";
      }

      StreamWriter writer;
      while (!writers.TryGetValue(role, out writer)) Thread.Sleep(100);
      writer.WriteLine(line);
      if (role == "meta" || role == "data") replies.Wait();
    }
    Thread.Sleep(Timeout.Infinite);
  }

  // Accepts the adapter on the port, again each time it reconnects, and prints what it sends there.
  static void Listen(string role, int port)
  {
    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    new Thread(() =>
    {
      while (true)
      {
        NetworkStream stream = listener.AcceptTcpClient().GetStream();
        writers[role] = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Console.WriteLine(role + " connected");
        new Thread(() => Print(role, stream)) { IsBackground = true }.Start();
      }
    }) { IsBackground = true }.Start();
  }

  static void Print(string role, Stream stream)
  {
    try
    {
      StreamReader reader = new StreamReader(stream, Encoding.UTF8);
      string line;
      while ((line = reader.ReadLine()) != null)
      {
        Console.WriteLine(role + ": " + line);
        if (role == "meta" || role == "data") replies.Release();
      }
    }
    catch (IOException)
    {
    }
    Console.WriteLine(role + " closed");
  }
}
