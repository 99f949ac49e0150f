// Stand-in for WMI (a Windows service; Mono's System.Management throws NotImplementedException): the
// class after FROM is read from the instance file <WMI_REPOSITORY>/<Class>.txt, one instance a block
// of Property=Value lines, blocks parted by a blank line. No folder or no file: no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string query) { _query = query; }

    /// <summary>The scope is not read: each class has one instance file.</summary>
    public ManagementObjectSearcher(string scope, string query) : this(query) { }

    public ManagementObjectCollection Get()
    {
        var instances = new List<ManagementBaseObject>();
        var folder = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        var match = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
        var file = string.IsNullOrEmpty(folder) || !match.Success ? null : Path.Combine(folder, match.Groups[1].Value + ".txt");
        if (file == null || !File.Exists(file)) return new ManagementObjectCollection(instances);
        Dictionary<string, string> block = null;
        foreach (var line in File.ReadAllLines(file))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) { block = null; continue; }
            if (block == null) instances.Add(new ManagementBaseObject(block = new Dictionary<string, string>()));
            block[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return new ManagementObjectCollection(instances);
    }

    public void Dispose() { }
}

public class ManagementObjectCollection : IEnumerable
{
    private readonly List<ManagementBaseObject> _instances;

    internal ManagementObjectCollection(List<ManagementBaseObject> instances) { _instances = instances; }

    public IEnumerator GetEnumerator() => _instances.GetEnumerator();
}

public class ManagementBaseObject
{
    private readonly Dictionary<string, string> _properties;

    internal ManagementBaseObject(Dictionary<string, string> properties) { _properties = properties; }

    /// <summary>The property's value as text; null for a property the instance lacks.</summary>
    public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
}
