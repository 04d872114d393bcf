/*
 * Drives the adapter classes over loopback TCP, with ServerEnd playing the Lightstreamer Server or
 * a feed: it accepts one connection and exchanges newline-ended lines. LauncherTests runs
 * DataAdapterLauncher.Main against ports written to config.json. The other tests exercise
 * EasySocket, the logger and the two adapters directly, and several of them check today's log
 * file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EasySockets;
using Lightstreamer.DotNet.Server;
using Newtonsoft.Json;
using Utils;
using Xunit;

// The tests share the working directory's config.json and log file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The Lightstreamer Server's (or a feed's) end of one connection with the adapter.
class ServerEnd
{
  public readonly StreamReader Reader;
  public readonly StreamWriter Writer;

  public ServerEnd(TcpListener listener)
  {
    var accept = listener.AcceptTcpClientAsync();
    // Waits up to 20 s, so a missing connection fails with a message instead of hanging.
    Assert.True(accept.Wait(20000), "the adapter did not connect");
    // A reply that never comes makes ReadLine throw after 10 s instead of blocking the test.
    accept.Result.ReceiveTimeout = 10000;
    Reader = new StreamReader(accept.Result.GetStream());
    Writer = new StreamWriter(accept.Result.GetStream()) { AutoFlush = true, NewLine = "\n" };
  }

  /// <summary>
  /// Expects exactly one reply line for each request line, answered in order.
  /// </summary>
  public string Ask(string request)
  {
    Writer.WriteLine(request);
    return Reader.ReadLine();
  }

  /// <summary>
  /// Port 0 lets the system choose a free port, which Port reads back.
  /// </summary>
  public static TcpListener Listen(int port = 0)
  {
    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    return listener;
  }

  public static int Port(TcpListener listener)
  {
    return ((IPEndPoint)listener.LocalEndpoint).Port;
  }

  // A loopback connection: the adapter's stream, and the server's end.
  public static ServerEnd Pair(out NetworkStream adapterStream)
  {
    TcpListener listener = Listen();
    // The connection completes from the listener's backlog before ServerEnd accepts it.
    adapterStream = new TcpClient("127.0.0.1", Port(listener)).GetStream();
    return new ServerEnd(listener);
  }

  public static string TodaysLog()
  {
    return File.ReadAllText(Path.Combine("logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
  }
}

public class LauncherTests
{
  [Fact]
  public void MainRetriesThenTurnsARealtimePacketIntoAnUpdate()
  {
    var listeners = new Dictionary<string, TcpListener>();
    var config = new Dictionary<string, string>();
    foreach (string port in new[] { "metaPort", "adapterPort", "notifiPort", "realtimePort", "delayPort" })
    {
      // Each port key gets its own free loopback listener, and the key-to-port map is written to
      // config.json before Main starts.
      listeners[port] = ServerEnd.Listen();
      config[port] = ServerEnd.Port(listeners[port]).ToString();
    }
    File.WriteAllText("config.json", JsonConvert.SerializeObject(config));
    // While the metadata port is closed, the launcher's first connection is refused. One second
    // later the port listens again, so the test passes only if the launcher retries.
    listeners["metaPort"].Stop();

    new Thread(() => DataAdapterLauncher.Main(new string[0])) { IsBackground = true }.Start();
    Thread.Sleep(1000);
    new ServerEnd(ServerEnd.Listen(int.Parse(config["metaPort"])));
    ServerEnd data = new ServerEnd(listeners["adapterPort"]);
    ServerEnd notify = new ServerEnd(listeners["notifiPort"]);
    ServerEnd realtime = new ServerEnd(listeners["realtimePort"]);
    new ServerEnd(listeners["delayPort"]);

    // The item name spells the UniqueKey with character codes: AK__32__B stands for "A B", since
    // 32 is the code of a space.
    Assert.Equal("Subscribe|AK__32__B|True", data.Ask("Subscribe|AK__32__B"));
    realtime.Writer.WriteLine("{\"UniqueKey\":\"A B\",\"Last\":\"7\"}");
    // The update carries the item, isSnapshot False, and the packet's fields as JSON in their
    // original order.
    Assert.Equal("Update|AK__32__B|False|{\"UniqueKey\":\"A B\",\"Last\":\"7\"}", notify.Reader.ReadLine());
  }
}

public class EasySocketTests
{
  [Fact]
  public void PacketsReachOnDataWholeWhateverTheWrites()
  {
    TcpListener listener = ServerEnd.Listen();
    var packets = new BlockingCollection<string>();
    new EasySocket().Connect("127.0.0.1", ServerEnd.Port(listener).ToString(), (packet, socket) => { packets.Add(packet); return true; });
    ServerEnd feed = new ServerEnd(listener);

    // The first write stops inside the third packet. The pause lets its tail arrive in a later
    // read, which exercises the carried-over text.
    feed.Writer.Write("{\"a\":1}\n{\"b\":2}\n{\"c\":");
    Thread.Sleep(200);
    feed.Writer.Write("3}\n");
    foreach (string expected in new[] { "{\"a\":1}", "{\"b\":2}", "{\"c\":3}" })
    {
      Assert.True(packets.TryTake(out string packet, 10000));
      Assert.Equal(expected, packet);
    }
  }
}

public class LoggerTests
{
  [Fact]
  public void AMessageLandsInTodaysFile()
  {
    // The GUID keeps older lines in the same day's file from satisfying the assertion.
    string message = "logger test " + Guid.NewGuid();
    LSAdapterLoggerByDate.Instance.log(message, ConsoleColor.Green);
    Assert.Contains(message, ServerEnd.TodaysLog());
  }
}

public class MetadataAdapterTests
{
  [Fact]
  public void UsersTablesItemsSchemasAndPolicyOverTheWire()
  {
    ServerEnd server = ServerEnd.Pair(out NetworkStream stream);
    new MetadataProviderServer { Adapter = new MelrovoMetadataAdapter(new[] { "" }), RequestStream = stream, ReplyStream = stream }.Start();

    Assert.Equal("NotifyUser|OK", server.Ask("NotifyUser|ana|token"));
    // The same table id succeeds for ana but comes back as a CreditsException for bob, while bob
    // succeeds with a different id.
    Assert.Equal("NotifyNewTables|OK", server.Ask("NotifyNewTables|ana|S1|1.12576.0"));
    Assert.StartsWith("NotifyNewTables|ERR|CreditsException|", server.Ask("NotifyNewTables|bob|S2|1.12576.0"));
    Assert.Equal("NotifyNewTables|OK", server.Ask("NotifyNewTables|bob|S2|1.12576.1"));
    // Item names are split on whitespace, with leading and repeated spaces dropped.
    Assert.Equal("GetItems|A|B*1", server.Ask("GetItems|ana|S1| A  B*1"));
    Assert.Equal("GetSchema|Last|Volume", server.Ask("GetSchema|ana|S1|A|Last Volume"));

    Assert.Equal("GetAllowedMaxBandwidth|0", server.Ask("GetAllowedMaxBandwidth|ana"));
    Assert.Equal("IsModeAllowed|True", server.Ask("IsModeAllowed|ana|A|COMMAND"));
    Assert.Equal("WantsTablesNotification|True", server.Ask("WantsTablesNotification|ana"));
  }
}

public class DataAdapterTests
{
  [Fact]
  public void OnlySubscribedItemsGetUpdatesFromValidPackets()
  {
    ServerEnd server = ServerEnd.Pair(out NetworkStream stream);
    ServerEnd notify = ServerEnd.Pair(out NetworkStream notifyStream);
    MelrovoAdapter adapter = new MelrovoAdapter();
    new DataProviderServer { Adapter = adapter, RequestStream = stream, ReplyStream = stream, NotifyStream = notifyStream }.Start();
    // The item spells "A*B&C-D E" (42 is '*', 38 is '&', 45 is '-', 32 is ' '). The mark makes
    // this run's log lines unique.
    string item = "AK__42__BK__38__CK__45__DK__32__E", mark = Guid.NewGuid().ToString();

    Assert.Equal("Subscribe|" + item + "|True", server.Ask("Subscribe|" + item));
    adapter.ReceiveData("not json " + mark, null);
    // Neither the invalid packet nor the unmatched key may produce an update, because the next
    // notification read must be the matching one.
    adapter.ReceiveData("{\"UniqueKey\":\"other\",\"Last\":1}", null);
    adapter.ReceiveData("{\"UniqueKey\":\"A*B&C-D E\",\"Last\":2}", null);
    Assert.Equal("Update|" + item + "|False|{\"UniqueKey\":\"A*B&C-D E\",\"Last\":2}", notify.Reader.ReadLine());
    // The logged packet must be exactly its first 20 characters: "not json " plus 11 of the mark.
    // The three counters only need to be numbers.
    Assert.Matches("Invalid JSON: not json " + mark.Substring(0, 11) + " >>> Discarded: \\d+, Valid: \\d+, Received: \\d+", ServerEnd.TodaysLog());

    Assert.Equal("Unsubscribe|" + item + "|OK", server.Ask("Unsubscribe|" + item));
    // After Unsubscribe this packet must produce nothing, so the next notification is X's.
    adapter.ReceiveData("{\"UniqueKey\":\"A*B&C-D E\",\"Last\":3}", null);
    Assert.Equal("Subscribe|X|True", server.Ask("Subscribe|X"));
    // A null field stays null in the JSON sent to the notification port.
    adapter.ReceiveData("{\"UniqueKey\":\"X\",\"LogParser\":\"" + mark + "\",\"Bid\":null}", null);
    Assert.Equal("Update|X|False|{\"UniqueKey\":\"X\",\"LogParser\":\"" + mark + "\",\"Bid\":null}", notify.Reader.ReadLine());
    // The packet also appears in the log as "|"-separated key and value pairs.
    Assert.Contains("|UniqueKey|X|LogParser|" + mark + "|Bid|", ServerEnd.TodaysLog());
  }
}
