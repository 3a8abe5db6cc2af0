/*
 * Describes the config file entries for watched folders and their destinations through
 * System.Configuration. Input and Output read their attribute values, with the defaults shown,
 * from the element's property bag. The two collections create those elements while the section is
 * read and key them, inputs by name and outputs by path.
 */
using System;
using System.Configuration;
using System.Linq;

namespace mFileMonitorService {
  /// <summary>
  /// A watched folder: &lt;add name="…" path="…" filter="*.*" includeSubFolders="false" keepOriginal="false" /&gt;
  /// </summary>
  public class Input : ConfigurationElement {
    [ConfigurationProperty ("name", IsRequired = true, IsKey = true)]
    public string Name { get { return (string) this["name"]; } }

    [ConfigurationProperty ("path", IsRequired = true)]
    public string Path { get { return (string) this["path"]; } }

    [ConfigurationProperty ("filter", DefaultValue = "*.*")]
    public string Filter { get { return (string) this["filter"]; } }

    [ConfigurationProperty ("includeSubFolders", DefaultValue = false)]
    public bool IncludeSubFolders { get { return (bool) this["includeSubFolders"]; } }

    [ConfigurationProperty ("keepOriginal", DefaultValue = false)]
    public bool KeepOriginal { get { return (bool) this["keepOriginal"]; } }
  }

  /// <summary>
  /// Where new files go: a folder, or a process://, process-output-to-file:// or
  /// process-error-to-file:// command, for the inputs named in inputNames (comma separated, * for all).
  /// </summary>
  public class Output : ConfigurationElement {
    [ConfigurationProperty ("path", IsRequired = true, IsKey = true)]
    public string Path { get { return (string) this["path"]; } }

    [ConfigurationProperty ("copyTree", DefaultValue = false)]
    public bool CopyTree { get { return (bool) this["copyTree"]; } }

    [ConfigurationProperty ("inputNames", DefaultValue = "*")]
    private string inputNames { get { return (string) this["inputNames"]; } }

    public string[] InputNames {
      // Splits on commas and trims each item. For example, "a, b" gives {"a", "b"}, the default
      // "*" gives {"*"}, an empty value gives one empty string, and "a,,b" keeps an empty middle
      // item.
      get { return inputNames.Split(',').Select((name) => name.Trim()).ToArray(); }
    }
  }

  public class InputCollection : ConfigurationElementCollection {
    protected override ConfigurationElement CreateNewElement () {
      return new Input();
    }

    protected override object GetElementKey (ConfigurationElement element) {
      // The name is the key, and the service also puts it in front of each mover's error messages,
      // so it should tell inputs apart in the log.
      return ((Input) element).Name;
    }
  }

  public class OutputCollection : ConfigurationElementCollection {
    protected override ConfigurationElement CreateNewElement () {
      return new Output();
    }

    protected override object GetElementKey (ConfigurationElement element) {
      // Outputs are keyed by path alone; copyTree and inputNames play no part in an output's
      // identity.
      return ((Output) element).Path;
    }
  }
}
