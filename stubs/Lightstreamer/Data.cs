// Stand-in for the Lightstreamer .NET adapter SDK (data adapter interfaces): only what the project's adapters use.
using System.Collections;

namespace Lightstreamer.Interfaces.Data
{
  public interface IDataProvider
  {
    void Init(IDictionary parameters, string configFile);
    void SetListener(IItemEventListener eventListener);
    void Subscribe(string itemName);
    void Unsubscribe(string itemName);
    bool IsSnapshotAvailable(string itemName);
  }

  public interface IItemEventListener
  {
    void Update(string itemName, IDictionary itemEvent, bool isSnapshot);
  }
}
