/*
 * Reads a configuration section holding an "inputs" collection and an "outputs" collection, each
 * edited through add, clear and remove elements, and returns each one typed by casting the base
 * indexer's value.
 */
using System.Configuration;

namespace mFileMonitorService {
  public class InputsOutputs : ConfigurationSection {
    [ConfigurationProperty ("inputs", IsDefaultCollection = false)]
    [ConfigurationCollection (typeof(InputCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
    public InputCollection Inputs {
      get {
        return (InputCollection) base["inputs"];
      }
    }

    [ConfigurationProperty ("outputs", IsDefaultCollection = false)]
    [ConfigurationCollection (typeof(OutputCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
    public OutputCollection Outputs {
      get {
        return (OutputCollection) base["outputs"];
      }
    }
  }
}
