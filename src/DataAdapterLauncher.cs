/*
 * Reads the settings over built-in defaults, starts Sentry error reporting, and then loops
 * forever, trying to connect whenever isRunning is false. One attempt opens three TCP connections
 * to the Lightstreamer server: request and reply for the metadata provider, request and reply for
 * the data provider, and notify for the data provider. It starts both provider servers, then
 * connects two EasySocket clients whose incoming text goes to the same MelrovoAdapter's
 * ReceiveData. isRunning turns true only when every step has succeeded. If any step throws, what
 * was opened is closed and the loop tries again after its sleep.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Lightstreamer.DotNet.Server;
using Newtonsoft.Json;
using Adapter_csharp.Properties;
using Utils;
using EasySockets;

public class DataAdapterLauncher
{
  /// <summary>
  /// Read at the top of each loop pass; while it stays true the loop does nothing but sleep.
  /// </summary>
  public static bool isRunning = false;
  public static EasySocket parserClient, delayerClient;
  public static bool isFirstClockTick = true;

  /// <summary>
  /// In milliseconds, so Thread.Sleep waits 10 seconds on every pass, whether the last attempt
  /// failed or the adapter is already running.
  /// </summary>
  public static readonly int LS_RECONNECTION_WAIT_TIME = 10000;

  // default config
  static Dictionary<string, string> defaultConfig = new Dictionary<string, string>()
  {
      { "realtimeIP", "127.0.0.1" },
      { "realtimePort", "4000" },
      { "delayIP", "127.0.0.1" },
      { "delayPort", "4001" },
      { "lighstreamerIP", "127.0.0.1" },
      { "adapterPort", "6661" },
      { "notifiPort", "6662" },
      { "metaPort", "6663" },
      { "apiUrls", "http://gateway.example/gatewayQA/api/v1/" },
      { "Sentry.DNS", "https://SENTRY_PUBLIC_KEY@sentry.example/SENTRY_PROJECT_ID" }
  };

  public static void Main(string[] args)
  {
    // Establish configuration
    Dictionary<string, string> config = Util.ReadConfig(defaultConfig);

    //Sentry Monitoring DNS
    string sentryDNS = "";
    try
    {
      // The Dictionary indexer throws KeyNotFoundException when the key is absent; the catch logs
      // it and sentryDNS stays empty.
      sentryDNS = config["Sentry.DNS"];
    }
    catch (Exception ex)
    {
      LSAdapterLoggerByDate.Instance.log(ex.Message, ConsoleColor.DarkYellow);
    }
    finally
    {
      // Runs after either path, so both a missing key and an empty value fall back to the built-in
      // DSN.
      if (string.IsNullOrEmpty(sentryDNS)) sentryDNS = "https://SENTRY_PUBLIC_KEY@sentry.example/SENTRY_PROJECT_ID";
    }

    // The using disposes the Sentry handle only if an exception leaves the endless loop below.
    using (Sentry.SentrySdk.Init(sentryDNS))
    {
      while (true)
      {
        if (!isRunning)
        {
          string method = "Start Lightstreamer Adapter";
          string trying = "Trying to connect to LightStreamer server ( " + config["lighstreamerIP"] + ":" + config["metaPort"] + "|" + config["notifiPort"] + " )";
          string successful = "Connected succesfully to Lightstreamer server( " + config["lighstreamerIP"] + " )";
          string fail = "Impossible to connect to Lightstreamer server( " + config["lighstreamerIP"] + " )";
          string adviceToStartLS = "Make sure Lightstreamer server is started before this Adapter.";
          string sleeping = "\n Retrying... \n";

          LSAdapterLoggerByDate.Instance.log(method, ConsoleColor.DarkYellow);
          LSAdapterLoggerByDate.Instance.log(trying, ConsoleColor.DarkYellow);

          // Declared outside the try so the catch block can close whichever connections this
          // attempt had opened before it failed.
          TcpClient metadataProviderConnection = null, dataProviderConnection = null, dataProviderNotifyConnection = null;
          try
          {
            // Metadata adapter initialization and start 
            MetadataProviderServer metadataProvider = new MetadataProviderServer();
            // A comma-separated list gives several URLs: "a,b" becomes two entries, and a value
            // with no comma gives one.
            metadataProvider.Adapter = new MelrovoMetadataAdapter(config["apiUrls"].Split(','));

            // Metadata Server TCP Connection
            metadataProviderConnection = new TcpClient(config["lighstreamerIP"], Int32.Parse(config["metaPort"]));
            // One NetworkStream serves both directions, because requests and replies share a
            // single TCP connection.
            metadataProvider.RequestStream = metadataProviderConnection.GetStream();
            metadataProvider.ReplyStream = metadataProviderConnection.GetStream();

            metadataProvider.Start();

            // Data adapter initialization and start
            DataProviderServer dataProvider = new DataProviderServer();
            // Kept as its concrete type because its ReceiveData method is handed to both socket
            // clients below.
            MelrovoAdapter dataProviderAdapter = new MelrovoAdapter();
            dataProvider.Adapter = dataProviderAdapter;

            // Data Adapter TCP Connection
            dataProviderConnection = new TcpClient(config["lighstreamerIP"], Int32.Parse(config["adapterPort"]));
            dataProvider.RequestStream = dataProviderConnection.GetStream();
            dataProvider.ReplyStream = dataProviderConnection.GetStream();

            // Data Notify Server DAta TCP Connection
            dataProviderNotifyConnection = new TcpClient(config["lighstreamerIP"], Int32.Parse(config["notifiPort"]));
            dataProvider.NotifyStream = dataProviderNotifyConnection.GetStream();

            dataProvider.Start();

            // Start TCP tc_client to frontera
            parserClient = new EasySocket();
            // ReceiveData is called for each string received, so realtime and delayed data reach
            // the same adapter and listener.
            parserClient.Connect(config["realtimeIP"], config["realtimePort"], dataProviderAdapter.ReceiveData);
            LSAdapterLoggerByDate.Instance.log("realtimeIP: " + config["realtimeIP"] + ", realtimePort: " + config["realtimePort"], ConsoleColor.DarkYellow);

            // Start TCP tc_client to delay
            delayerClient = new EasySocket();
            delayerClient.Connect(config["delayIP"], config["delayPort"], dataProviderAdapter.ReceiveData);
            LSAdapterLoggerByDate.Instance.log("delayIP: " + config["delayIP"] + ", delayPort: " + config["delayPort"], ConsoleColor.DarkYellow);

            // Set only after every connection and server has started, so a partial start is
            // retried.
            isRunning = true;
            LSAdapterLoggerByDate.Instance.log(successful, ConsoleColor.Green);
          }
          catch (Exception ex)
          {
            isRunning = false;
            // Close what this attempt opened, so that each retry starts afresh.
            metadataProviderConnection?.Close();
            dataProviderConnection?.Close();
            dataProviderNotifyConnection?.Close();
            parserClient?.Close();
            LSAdapterLoggerByDate.Instance.log(fail, ConsoleColor.Red);
            LSAdapterLoggerByDate.Instance.log(adviceToStartLS, ConsoleColor.Red);
            LSAdapterLoggerByDate.Instance.log(ex.Message, ConsoleColor.Red);
            LSAdapterLoggerByDate.Instance.log(sleeping, ConsoleColor.Red);
          }
        }
        System.Threading.Thread.Sleep(LS_RECONNECTION_WAIT_TIME);
      }
    }
  }
}
