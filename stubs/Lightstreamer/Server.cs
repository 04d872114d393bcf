// Stand-in for the Lightstreamer .NET adapter SDK (the servers that join the adapters to the Lightstreamer Server's ports).
// Wire format: one UTF-8 line a message, ended by "\n", fields split by "|".
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lightstreamer.Interfaces.Data;
using Lightstreamer.Interfaces.Metadata;
using Newtonsoft.Json;

namespace Lightstreamer.DotNet.Server
{
  public abstract class Server
  {
    public Stream RequestStream { get; set; }
    public Stream ReplyStream { get; set; }

    // Serves the requests on a background thread; each reply is the method's name, then its result or ERR.
    protected void Serve(Func<string[], object> call)
    {
      StreamReader reader = new StreamReader(RequestStream, Encoding.UTF8);
      StreamWriter writer = Writer(ReplyStream);
      new Thread(() =>
      {
        try
        {
          string line;
          while ((line = reader.ReadLine()) != null)
          {
            string[] fields = line.Split('|');
            string reply;
            try
            {
              object result = call(fields);
              // A bool or number reply is sent through ToString, so it arrives as "True" or "0".
              reply = result == null ? "OK" : result is string[] array ? string.Join("|", array) : result.ToString();
            }
            catch (Exception ex)
            {
              reply = "ERR|" + ex.GetType().Name + "|" + ex.Message;
            }
            writer.WriteLine(fields[0] + "|" + reply);
          }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
          // The Lightstreamer Server, or the launcher on a failed start, closed the connection.
        }
      }) { IsBackground = true }.Start();
    }

    internal static StreamWriter Writer(Stream stream)
    {
      return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }
  }

  public class MetadataProviderServer : Server
  {
    public MetadataProviderAdapter Adapter { get; set; }

    public void Start()
    {
      // This stub always passes an empty parameter table and no config file to Init, unlike the
      // SDK's server, which passes the adapter's configured parameters.
      Adapter.Init(new Hashtable(), null);
      Serve(Call);
    }

    private object Call(string[] f)
    {
      switch (f[0])
      {
        // The HTTP headers here, and the client context below, are always empty tables in this
        // stub, while the SDK forwards the ones the Lightstreamer Server sends.
        case "NotifyUser": Adapter.NotifyUser(f[1], f[2], new Hashtable()); return null;
        case "NotifyNewSession": Adapter.NotifyNewSession(f[1], f[2], new Hashtable()); return null;
        case "NotifySessionClose": Adapter.NotifySessionClose(f[1]); return null;
        case "GetItems": return Adapter.GetItems(f[1], f[2], f[3]);
        case "GetSchema": return Adapter.GetSchema(f[1], f[2], f[3], f[4]);
        case "NotifyNewTables": Adapter.NotifyNewTables(f[1], f[2], Tables(f, 3)); return null;
        case "NotifyTablesClose": Adapter.NotifyTablesClose(f[1], Tables(f, 2)); return null;
        case "NotifyUserMessage": Adapter.NotifyUserMessage(f[1], f[2], f[3]); return null;
        case "WantsTablesNotification": return Adapter.WantsTablesNotification(f[1]);
        case "GetAllowedMaxBandwidth": return Adapter.GetAllowedMaxBandwidth(f[1]);
        case "GetAllowedMaxItemFrequency": return Adapter.GetAllowedMaxItemFrequency(f[1], f[2]);
        case "GetAllowedBufferSize": return Adapter.GetAllowedBufferSize(f[1], f[2]);
        case "GetDistinctSnapshotLength": return Adapter.GetDistinctSnapshotLength(f[1]);
        case "GetMinSourceFrequency": return Adapter.GetMinSourceFrequency(f[1]);
        case "IsModeAllowed": return Adapter.IsModeAllowed(f[1], f[2], Enum.Parse<Mode>(f[3]));
        case "ModeMayBeAllowed": return Adapter.ModeMayBeAllowed(f[1], Enum.Parse<Mode>(f[2]));
        default: throw new NotSupportedException(f[0]);
      }
    }

    private static TableInfo[] Tables(string[] fields, int first)
    {
      return fields.Skip(first).Select(id => new TableInfo(id)).ToArray();
    }
  }

  public class DataProviderServer : Server
  {
    public IDataProvider Adapter { get; set; }
    public Stream NotifyStream { get; set; }

    public void Start()
    {
      Adapter.Init(new Hashtable(), null);
      Adapter.SetListener(new NotifyListener(Writer(NotifyStream)));
      Serve(Call);
    }

    private object Call(string[] f)
    {
      switch (f[0])
      {
        // The Subscribe reply echoes the item and whether a snapshot is available.
        case "Subscribe": Adapter.Subscribe(f[1]); return f[1] + "|" + Adapter.IsSnapshotAvailable(f[1]);
        case "Unsubscribe": Adapter.Unsubscribe(f[1]); return f[1] + "|OK";
        default: throw new NotSupportedException(f[0]);
      }
    }
  }

  // Writes each item update to the notification connection, one line at a time: both feeds update from their own threads.
  internal class NotifyListener : IItemEventListener
  {
    private readonly StreamWriter _writer;

    public NotifyListener(StreamWriter writer)
    {
      _writer = writer;
    }

    public void Update(string itemName, IDictionary itemEvent, bool isSnapshot)
    {
      string line = "Update|" + itemName + "|" + isSnapshot + "|" + JsonConvert.SerializeObject(itemEvent);
      lock (_writer)
      {
        _writer.WriteLine(line);
      }
    }
  }
}
