// Stand-in of the host platform's SDK (no registry serves it): parameter metadata for the flow
// designer and its option providers.
namespace SDM.Flow.Abstractions.Metadata;

/// <summary>参数编辑方式。</summary>
public enum ParamKind
{
    Enum,
    Expression,
    Resource,
    Wave,
    Text,
    Double,
    Int,
    Select,
    Range
}

/// <summary>节点参数说明。</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamAttribute : Attribute
{
    public string? Label { get; set; }

    public ParamKind Kind { get; set; }

    public string? OptionsProvider { get; set; }

    public string? Group { get; set; }

    public int Order { get; set; }

    public bool Required { get; set; }

    public string? Description { get; set; }

    public Type? TargetType { get; set; }

    public string? Resource { get; set; }

    public string? EmptyLabel { get; set; }
}

/// <summary>数值参数范围。</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamRangeAttribute : Attribute
{
    public ParamRangeAttribute(double min, double max)
    {
    }

    public double Step { get; set; }

    public string? Unit { get; set; }
}

/// <summary>参数可选值。</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class ParamOptionAttribute : Attribute
{
    public ParamOptionAttribute(string value, string label)
    {
    }
}

/// <summary>参数选项查询。</summary>
public sealed class ParamOptionsQuery;

/// <summary>参数选项。</summary>
public sealed class ParamOptionInfo
{
    public string Value { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string? Description { get; init; }
}

/// <summary>按名字提供参数选项的服务。</summary>
public interface IParamOptionsProvider
{
    string Name { get; }

    IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query);
}
