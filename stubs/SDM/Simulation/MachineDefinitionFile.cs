// Stand-in of the host platform's machine configuration: one JSON file whose top-level properties
// are the sections (Axes, Io, SlotMaps).
using System.Security.Cryptography;
using System.Text;
using SDM.Machine.Configuration;

namespace SDM.Simulation;

/// <summary>文件机台定义：Capture 返回启动时读取的内容，BeginEdit 重新读文件，Save 写回文件。</summary>
public sealed class MachineDefinitionFile : IMachineDocument, IActiveMachineDefinition
{
    private readonly string _activeJson;

    public MachineDefinitionFile(string path)
    {
        Path = path;
        _activeJson = File.ReadAllText(path);
        Version = new MachineDefinitionVersion(Hash(_activeJson));
    }

    public string Path { get; }

    public MachineDefinitionVersion Version { get; }

    public MachineDefinition Capture() => new(_activeJson);

    public MachineDefinitionEdit BeginEdit()
    {
        string json = File.ReadAllText(Path);
        return new MachineDefinitionEdit(new MachineDefinition(json), Hash(json));
    }

    public string Save(MachineDefinitionEdit edit)
    {
        string json = edit.Definition.ToJson();
        File.WriteAllText(Path, json);
        return Hash(json);
    }

    private static string Hash(string json) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16];
}
