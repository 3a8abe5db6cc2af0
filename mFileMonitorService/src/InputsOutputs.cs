using System.Configuration;

namespace mFileMonitorService {
  public class InputsOutputs : ConfigurationSection {
    [ConfigurationProperty ("inputs", IsDefaultCollection = false)]
    [ConfigurationCollection (typeof(InputCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
    public InputCollection Inputs {
      get {
        InputCollection inputCollection = (InputCollection) base["inputs"];
        return inputCollection;
      }
    }

    [ConfigurationProperty ("outputs", IsDefaultCollection = false)]
    [ConfigurationCollection (typeof(OutputCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
    public OutputCollection Outputs {
      get {
        OutputCollection outputCollection = (OutputCollection) base["outputs"];
        return outputCollection;
      }
    }
  }
}
