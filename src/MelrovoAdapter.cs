using System;
using System.Net.Sockets;
using System.Text;
using System.Collections; // NonGeneric,  Is a user is subscriber of one instrument
using Newtonsoft.Json;
using Lightstreamer.Interfaces.Data;
using EasySockets;
using Utils;

/// <summary>
/// Data adapter that turns JSON packets from the socket feeds into updates for subscribed items.
/// </summary>
public class MelrovoAdapter : IDataProvider
{
  //Subscribed items and whether their first event has already arrived.
  private IDictionary _subscribedItems;
  /// <summary>
  /// Null until SetListener runs; ReceiveData forwards nothing before then.
  /// </summary>
  private IItemEventListener _listener;

  //Variables to log data.
  private static long DataPackagesValid = 0, DataPackagesDiscarded = 0, DataPackagesReceived = 0;
  private static readonly object DataPackagesLock = new object();

  public MelrovoAdapter()
  {
    _subscribedItems = new Hashtable();
  }

  /*
      init method of the adapter
  */
  public void Init(IDictionary parameters, string configFile)
  {
    string method = "Melrovo Data Adapter initialization";
    string message = "Successfully initialized Data Adapter";

    LSAdapterLoggerByDate.Instance.log(method, ConsoleColor.DarkYellow);
    LSAdapterLoggerByDate.Instance.log(message, ConsoleColor.Green);
  }

  /*
    Always True method. A snapshot is reported as available for every item.
  */
  public bool IsSnapshotAvailable(string itemName)
  {
    return true;
  }

  /*
      method  for subscription events
  */
  public void SetListener(IItemEventListener eventListener)
  {
    _listener = eventListener;
  }

  /*
      method  for subscription events
  */
  public void Subscribe(string itemName)
  {
    lock (_subscribedItems)
    {
      // false means no event has been forwarded yet; subscribing again resets it so the next event
      // may again be a snapshot.
      _subscribedItems[itemName] = false;
    }
  }

  /*
      method  for subscription events
  */
  public void Unsubscribe(string itemName)
  {
    lock (_subscribedItems)
    {
      _subscribedItems.Remove(itemName);
    }
  }

  /*
      Process the market data entrance from brokerage data sources and convert them into lightstreamer items.
  */
  public void OnEvent(string itemName, IDictionary currentValues, bool isSnapshot)
  {
    // Same lock as Subscribe and Unsubscribe, so an item removed meanwhile gets no further update
    // here.
    lock (_subscribedItems)
    {
      if (_subscribedItems.Contains(itemName))
      {      // Is there any user subscribed to the item?
        bool itemStatus = (bool)_subscribedItems[itemName];

        // Only the first event after subscription keeps the caller's isSnapshot; every later one
        // is forced to false.
        if (!itemStatus)
        {   //Is it the first message arriving for the item?
          _subscribedItems[itemName] = true;
        }
        else
        {   //There are events in the Publisher queue regarding this item
          if (isSnapshot)
          {    //Only the first message will be treated as a snapshot.
            isSnapshot = false;
          }
        }
        // Called while the lock is held.
        _listener.Update(itemName, currentValues, isSnapshot);
      }
    }
  }

  /// <summary>
  ///   Receives a string with the data from the socket and forwards valid JSON packages as item updates.
  /// </summary>
  ///
  public bool ReceiveData(string data, Socket socket)
  {
    string Cadena = "";
    try
    {
      // One lock for the whole packet, so packets from both feeds are handled one at a time and
      // the counters stay consistent.
      lock (DataPackagesLock)
      {
        byte[] byteArray = Encoding.Default.GetBytes(data);
        Cadena = Encoding.UTF8.GetString(byteArray);

        DataPackagesReceived += 1;
        if (ValidateJSON(Cadena))
        {
          IDictionary itemData = JsonConvert.DeserializeObject<IDictionary>(Cadena);
          if (itemData != null)
          {
            // Packets without UniqueKey are neither counted valid nor forwarded.
            if (itemData["UniqueKey"] != null)
            {
              DataPackagesValid += 1;
              string unikey = itemData["UniqueKey"].ToString();
              // Encodes characters with their ASCII codes, e.g. "AB-C D" becomes
              // "ABK__45__CK__32__D"; spaces must go because GetItems splits item names on spaces.
              unikey = unikey.Replace("*", "K__42__");
              unikey = unikey.Replace("&", "K__38__");
              unikey = unikey.Replace("-", "K__45__");
              unikey = unikey.Replace(" ", "K__32__");

              // Only packets carrying a LogParser field are logged.
              if (itemData["LogParser"] != null) LogDataPacket(itemData, ConsoleColor.DarkGreen);

              if (_listener != null)
              {
                OnEvent(unikey, itemData, false);
              }
            }
          }
        }
        else
        {
          DataPackagesDiscarded = DataPackagesReceived - DataPackagesValid;
          // At most the first 20 characters are logged.
          int length = (Cadena.Length > 20) ? 20 : Cadena.Length;
          LSAdapterLoggerByDate.Instance.log("DataAdapter.cs:ReceiveData. Invalid JSON: " + Cadena.Substring(0, length) + " >>> Discarded: " + DataPackagesDiscarded.ToString() + ", Valid: " + DataPackagesValid.ToString() + ", Received: " + DataPackagesReceived.ToString(), ConsoleColor.Red);
        }
      }
    }
    catch (Exception ex)
    {
      DataPackagesDiscarded = DataPackagesReceived - DataPackagesValid;
      LSAdapterLoggerByDate.Instance.log("DataAdapter.cs:ReceiveData. . Exception: " + ex.Message + ". " + ex.StackTrace + " >>> Discarded: " + DataPackagesDiscarded.ToString() + ", Valid: " + DataPackagesValid.ToString() + ", Received: " + DataPackagesReceived.ToString(), ConsoleColor.Red);
    }

    // Returns true whether the packet was forwarded, discarded or threw.
    return true;
  }

  /// <summary>
  /// Checks the format of twi received JSON.
  /// </summary>
  /// <param name="strInput"></param>
  /// <returns></returns>
  public static bool ValidateJSON(string strInput)
  {
    try
    {
      // Only the outer braces are checked; "{x}" passes here and then fails in deserialization,
      // ending in the catch of ReceiveData.
      if (strInput.StartsWith("{") && strInput.EndsWith("}"))
        return true;
      else
        return false;
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Privides logging for JSON Data packages.
  /// </summary>
  /// <param name="resultTable"></param>
  /// <param name="consColor"></param>
  public static void LogDataPacket(IDictionary resultTable, ConsoleColor consColor)
  {
    String mensaje = "";
    String separator = "|";
    // Every key must be a string, or the cast throws.
    foreach (String key in resultTable.Keys)
    {
      mensaje += separator + key + separator + resultTable[key];
    }
    LSAdapterLoggerByDate.Instance.log(mensaje, consColor);
  }

  /// <summary>
  /// Privides logging for JSON Data packages.
  /// </summary>
  /// <param name="resultTable"></param>
  /// <param name="consColor"></param>
  public static void LogDataPacketJSON(IDictionary resultTable, ConsoleColor consColor)
  {
    int i = 0;
    String mensaje = "{ ";
    String separator = ", ";
    String comilla = "\"";
    foreach (String key in resultTable.Keys)
    {
      if (i > 0) mensaje += separator;
      // A null value throws here.
      mensaje += comilla + key + comilla + " : " + comilla + resultTable[key].ToString() + comilla;
      i++;
    }
    mensaje += " }";
    LSAdapterLoggerByDate.Instance.log(mensaje, consColor);
  }
}
