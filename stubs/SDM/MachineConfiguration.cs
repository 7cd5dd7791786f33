// Stand-in of the host platform's SDK (no registry serves it): the machine definition, a set of
// named JSON sections, its editable document and the active definition captured at start.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SDM.Machine.Configuration;

/// <summary>可编辑的机台定义文档。Save 返回新的基线。</summary>
public interface IMachineDocument
{
    string Path { get; }

    MachineDefinitionEdit BeginEdit();

    string Save(MachineDefinitionEdit edit);
}

/// <summary>启动时生效的机台定义。</summary>
public interface IActiveMachineDefinition
{
    MachineDefinitionVersion Version { get; }

    MachineDefinition Capture();
}

/// <summary>机台定义版本。</summary>
public sealed record MachineDefinitionVersion(string ContentHash);

/// <summary>一次编辑：定义与其基线。</summary>
public sealed record MachineDefinitionEdit(MachineDefinition Definition, string Baseline);

/// <summary>机台定义：顶层属性即区段。</summary>
public sealed class MachineDefinition(string json)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly JsonObject _sections = JsonNode.Parse(json)?.AsObject() ?? [];

    /// <summary>读取区段；区段不存在时返回新实例。</summary>
    public T GetSection<T>(string name) where T : new() =>
        _sections[name] is { } node ? node.Deserialize<T>(Options) ?? new T() : new T();

    public void SetSection<T>(string name, T value) => _sections[name] = JsonSerializer.SerializeToNode(value, Options);

    public string ToJson() => _sections.ToJsonString(Options);
}
