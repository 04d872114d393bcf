using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Utils
{
  public static class Util
  {
    /*
      Returns the defaults, each replaced by the entry of the same key in config.json of the working directory, when that file exists.
    */
    public static Dictionary<string, string> ReadConfig(Dictionary<string, string> defaults)
    {
      // Copying leaves the caller's defaults untouched. Keys that appear only in config.json are
      // added as well.
      Dictionary<string, string> config = new Dictionary<string, string>(defaults);
      if (File.Exists("config.json"))
      {
        foreach (KeyValuePair<string, string> entry in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText("config.json")))
        {
          config[entry.Key] = entry.Value;
        }
      }
      return config;
    }
  }
}
