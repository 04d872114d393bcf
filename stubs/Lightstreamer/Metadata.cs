// Stand-in for the Lightstreamer .NET adapter SDK (metadata adapter types): only what the project's adapters use.
using System;
using System.Collections;

namespace Lightstreamer.Interfaces.Metadata
{
  public enum Mode
  {
    RAW,
    MERGE,
    DISTINCT,
    COMMAND
  }

  public class TableInfo
  {
    /// <summary>
    /// This stub's TableInfo carries only an id, while the SDK's also gives the table's mode, group
    /// and schema.
    /// </summary>
    public TableInfo(string id)
    {
      Id = id;
    }

    public string Id { get; }
  }

  public class CreditsException : Exception
  {
    /// <summary>
    /// This stub drops the client error code and the user message, which the SDK's CreditsException
    /// keeps for the client.
    /// </summary>
    public CreditsException(int clientErrorCode, string msg, string userMsg) : base(msg)
    {
    }
  }

  public class ItemsException : Exception
  {
    public ItemsException(string msg) : base(msg)
    {
    }
  }

  public class NotificationException : Exception
  {
    public NotificationException(string msg) : base(msg)
    {
    }
  }

  public abstract class MetadataProviderAdapter
  {
    public abstract void Init(IDictionary parameters, string configFile);
    public abstract void NotifyUser(string user, string password);
    public abstract void NotifyUser(string user, string password, IDictionary httpHeaders);
    public abstract void NotifyUser(string user, string password, IDictionary httpHeaders, string clientPrincipal);
    public abstract void NotifyNewSession(string user, string session, IDictionary clientContext);
    public abstract void NotifySessionClose(string session);
    public abstract string[] GetItems(string user, string session, string id);
    public abstract string[] GetSchema(string user, string session, string id, string schema);
    public abstract void NotifyNewTables(string user, string session, TableInfo[] tables);
    public abstract void NotifyTablesClose(string session, TableInfo[] tables);
    public abstract void NotifyUserMessage(string user, string session, string message);
    public abstract bool WantsTablesNotification(string user);
    public abstract double GetAllowedMaxBandwidth(string user);
    public abstract double GetAllowedMaxItemFrequency(string user, string item);
    public abstract int GetAllowedBufferSize(string user, string item);
    public abstract int GetDistinctSnapshotLength(string item);
    public abstract double GetMinSourceFrequency(string item);
    public abstract bool IsModeAllowed(string user, string item, Mode mode);
    public abstract bool ModeMayBeAllowed(string item, Mode mode);
  }
}
