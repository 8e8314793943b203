// Stand-in for System.Management (WMI) on Linux: not the real assembly. It carries only the types and
// members the agent uses and answers WQL queries ("SELECT a, b FROM Class [WHERE Prop = value]") and
// method calls from a JSON description of one machine: the file named by ALLENO_WMI_MACHINE, else
// wmi-machine.json next to this assembly (kept in stubs/). Top-level keys are WMI namespaces, each maps
// class names to instance lists. An instance's "_methods" maps method name -> joined input values
// ("" without input) -> output values.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

    public ManagementObjectSearcher(string scope, string queryString)
    {
        _scope = scope;
        _query = queryString;
    }

    public ManagementObjectCollection Get() => new(Machine.Query(_scope, _query));

    public void Dispose() { }
}

public sealed class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly List<ManagementBaseObject> _items;

    internal ManagementObjectCollection(List<ManagementBaseObject> items) => _items = items;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _values;

    internal ManagementBaseObject(Dictionary<string, object?> values) => _values = values;

    /// <summary>Like WMI, an unknown property name throws.</summary>
    public object? this[string propertyName]
    {
        get => _values[propertyName];
        set => _values[propertyName] = value;
    }

    public IEnumerable<PropertyData> Properties => _values.Select(p => new PropertyData(p.Key, p.Value)).ToList();

    internal IEnumerable<object?> Values => _values.Values;

    public void Dispose() { }
}

public sealed class ManagementObject : ManagementBaseObject
{
    private readonly JsonElement? _methods;

    internal ManagementObject(Dictionary<string, object?> values, JsonElement? methods) : base(values) => _methods = methods;

    public ManagementBaseObject GetMethodParameters(string methodName) => new(NewValues());

    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject? inParameters, InvokeMethodOptions? options)
    {
        string key = string.Join("|", inParameters?.Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)) ?? []);
        if (_methods is { } methods
            && methods.TryGetProperty(methodName, out JsonElement answers)
            && answers.TryGetProperty(key, out JsonElement output))
        {
            return new ManagementBaseObject(Machine.ToValues(output, null));
        }

        throw new InvalidOperationException($"wmi-machine.json beantwortet {methodName}({key}) nicht.");
    }

    internal static Dictionary<string, object?> NewValues() => new(StringComparer.OrdinalIgnoreCase);
}

public sealed class InvokeMethodOptions { }

public sealed class PropertyData
{
    internal PropertyData(string name, object? value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object? Value { get; }
}

public static class ManagementDateTimeConverter
{
    /// <summary>CIM DATETIME "yyyyMMddHHmmss.ffffff+UUU" (UUU = offset in minutes) as local time, like WMI.</summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        DateTime stamp = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        int offsetMinutes = int.Parse(dmtfDate[21..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return new DateTimeOffset(stamp, TimeSpan.FromMinutes(offsetMinutes)).LocalDateTime;
    }
}

internal static class Machine
{
    private static readonly Regex Wql = new(
        @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<wp>\w+)\s*=\s*'?(?<wv>[^']*?)'?)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static List<ManagementBaseObject> Query(string scope, string wql)
    {
        Match m = Wql.Match(wql);
        if (!m.Success)
        {
            throw new ArgumentException("Nicht unterstützte WQL-Abfrage: " + wql);
        }

        string path = Environment.GetEnvironmentVariable("ALLENO_WMI_MACHINE") is { Length: > 0 } env
            ? env
            : Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location)!, "wmi-machine.json");
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));

        var result = new List<ManagementBaseObject>();
        JsonElement? instances = Find(doc.RootElement, scope.TrimStart('\\', '.')) is { } ns ? Find(ns, m.Groups["cls"].Value) : null;
        if (instances is null)
        {
            return result;
        }

        string[] props = m.Groups["props"].Value.Split(',', StringSplitOptions.TrimEntries);
        foreach (JsonElement instance in instances.Value.EnumerateArray())
        {
            Dictionary<string, object?> all = ToValues(instance, null);
            if (m.Groups["wp"].Success
                && !string.Equals(System.Convert.ToString(all.GetValueOrDefault(m.Groups["wp"].Value), CultureInfo.InvariantCulture),
                    m.Groups["wv"].Value, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Dictionary<string, object?> values = props is ["*"] ? all : ToValues(instance, props);
            // Clone: the answers must outlive the parsed document.
            result.Add(new ManagementObject(values, Find(instance, "_methods")?.Clone()));
        }

        return result;
    }

    /// <summary>Copies an instance's properties (all, or the selected ones with null for missing) into WMI-like types.</summary>
    internal static Dictionary<string, object?> ToValues(JsonElement instance, string[]? selected)
    {
        Dictionary<string, object?> values = ManagementObject.NewValues();
        if (selected is null)
        {
            foreach (JsonProperty p in instance.EnumerateObject().Where(p => !p.Name.StartsWith('_')))
            {
                values[p.Name] = ToWmi(p.Value);
            }
        }
        else
        {
            foreach (string name in selected)
            {
                values[name] = Find(instance, name) is { } v ? ToWmi(v) : null;
            }
        }

        return values;
    }

    private static JsonElement? Find(JsonElement obj, string name)
        => obj.EnumerateObject().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(p => (JsonElement?)p.Value).FirstOrDefault();

    /// <summary>Strings stay strings (CIM dates included), string arrays become string[], whole numbers long.</summary>
    private static object? ToWmi(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out long l) ? l : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => value.EnumerateArray().Select(e => e.GetString()!).ToArray(),
        _ => null,
    };
}
