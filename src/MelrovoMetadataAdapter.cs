/*
 * Serves Lightstreamer as its metadata adapter. Item names and field lists are space-separated
 * strings, and every subscription mode is allowed. Tables whose id starts with the dot-separated
 * parts 1, 12576 and 0 are refused unless the static users map holds "0" for that user. Only the
 * NotifyUser overload that takes a token adds that entry, so it must run for a user before such a
 * table is opened. Limits, frequencies and snapshot length are all returned as 0.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lightstreamer.Interfaces.Metadata;
using Utils;
using System.IdentityModel.Tokens.Jwt;

public class MelrovoMetadataAdapter : MetadataProviderAdapter
{
  /// <summary>
  /// Keys are user names and values are the codes granted to each user; the map is static, so all
  /// instances share it.
  /// </summary>
  private static ConcurrentDictionary<string, List<string>> users = new ConcurrentDictionary<string, List<string>>();

  //------------------->STATIC VARIABLES TO MANAGE TOKEN VERIFICATIONS <--------------------//
  private static string[] apiURLs;

  /// <summary>
  /// The array is static, so each new instance replaces the URLs for every instance.
  /// </summary>
  public MelrovoMetadataAdapter(string[] apiUrls)
  {
    apiURLs = apiUrls;
  }

  public override void Init(IDictionary parameters, string configFile)
  {
    string method = "Melrovo Metadata Adapter initialization";
    string message = "Successfully initialized Metadata Adapter";

    LSAdapterLoggerByDate.Instance.log(method, ConsoleColor.DarkYellow);
    LSAdapterLoggerByDate.Instance.log(message, ConsoleColor.Green);
  }

  public override int GetAllowedBufferSize(string user, string item)
  {
    return 0;
  }

  public override double GetAllowedMaxBandwidth(string user)
  {
    return 0;
  }

  public override double GetAllowedMaxItemFrequency(string user, string item)
  {
    return 0;
  }

  public override int GetDistinctSnapshotLength(string item)
  {
    return 0;
  }

  public override string[] GetItems(string user, string session, string id)
  {
    // Splitting on spaces with RemoveEmptyEntries turns "A  B" into ["A","B"], and an id made only
    // of spaces gives an empty array.
    string[] items = id.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
    return items;
  }

  public override double GetMinSourceFrequency(string item)
  {
    return 0;
  }

  public override string[] GetSchema(string user, string session, string id, string schema)
  {
    string[] fields = schema.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
    return fields;
  }

  public override bool IsModeAllowed(string user, string item, Mode mode)
  {
    return true;
  }

  public override bool ModeMayBeAllowed(string item, Mode mode)
  {
    return true;
  }

  public override void NotifyNewSession(string user, string session, IDictionary clientContext)
  {
  }

  public override void NotifyNewTables(string user, string session, TableInfo[] tables)
  {
    for (int t = 0; t < tables.Length; t++)
    {
      try
      {
        string tableName = tables[t].Id;
        string[] tableArray = tableName.Split('.');
        // The Length check makes the three index reads safe: "1.12576.0.X" matches, while
        // "1.12576" skips the check and the table is accepted.
        if (tableArray.Length > 2 && tableArray[0] == "1" && tableArray[1] == "12576" && tableArray[2] == "0")
        {
          // A user passes only if NotifyUser has stored a list for them that contains "0".
          if (!users.ContainsKey(user) || !users[user].Contains("0"))
          {
            // The catch below handles only ItemsException, so this CreditsException leaves the
            // method and the table is refused.
            throw new CreditsException(-1, "User not authorized", "You are not authorized to see this item");
          }
        }
      }
      catch (ItemsException e)
      {
        LSAdapterLoggerByDate.Instance.log("MetaDataAdapter.cs:NotifyNewTables: " + e.Message + ". " + e.StackTrace, ConsoleColor.Red);
        // An ItemsException is logged and then rethrown as NotificationException.
        throw new NotificationException("Error resolving item names");
      }
    }

    return;
  }

  public override void NotifySessionClose(string session)
  {
  }

  public override void NotifyTablesClose(string session, TableInfo[] tables)
  {
  }

  public override void NotifyUser(string user, string password)
  {
  }

  public override void NotifyUser(string user, string token, IDictionary httpHeaders)
  {
    string method = "MetadataAdapter.cs: NotifyUser: " + user + ": Token Verification URLs:";

    try
    {
      LSAdapterLoggerByDate.Instance.log(method, ConsoleColor.DarkYellow);
      var Listafinal = new List<string>();
      Listafinal.Add("0");
      // Each call replaces any earlier list for this user with one holding only "0", the code
      // NotifyNewTables checks.
      users[user] = Listafinal;
    }
    catch (Exception ex)
    {
      method += System.Environment.NewLine + "  ====>  Exception: " + ex.ToString();
      LSAdapterLoggerByDate.Instance.log(method, ConsoleColor.DarkYellow);
    }
  }

  public override void NotifyUser(string user, string password, IDictionary httpHeaders, string clientPrincipal)
  {
  }

  public override void NotifyUserMessage(string user, string session, string message)
  {
  }

  public override bool WantsTablesNotification(string user)
  {
    return true;
  }

  private static string DecodeJWT(string pstrJWT)
  {

    var handler = new JwtSecurityTokenHandler();
    // ReadJwtToken parses the token's structure without validating its signature; the ToString
    // call below returns the header and payload as text.
    JwtSecurityToken token = handler.ReadJwtToken(pstrJWT);
    /*".Protocol.Payload;" se reemplazo por el toString por que retornaba un objeto y se realizò ese cambio para que retorne un string  con lo que contiene el Payload*/

    return token.ToString();
  }
}
