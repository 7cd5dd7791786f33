// Stand-in of the host platform's SDK (no registry serves it): parameter values, a literal or a
// named variable, resolved against the flow context.
using System.Globalization;
using SDM.Variable.Models;

namespace SDM.Flow.Abstractions.Values;

/// <summary>节点参数值。Resolve 返回原始值，不做类型转换。</summary>
public abstract class ParamValue
{
    public static ParamValue None { get; } = new LiteralValue(null);

    public abstract bool IsEmpty { get; }

    public abstract object? Resolve(IFlowContext context, VarType type);
}

/// <summary>字面量；null 或空白字符串为空值。</summary>
public sealed class LiteralValue(object? value) : ParamValue
{
    public static LiteralValue OfInt(int value) => new(value);

    public static LiteralValue OfDouble(double value) => new(value);

    public static LiteralValue OfBool(bool value) => new(value);

    public static LiteralValue OfString(string? value) => new(value);

    public override bool IsEmpty => value is null || value is string text && string.IsNullOrWhiteSpace(text);

    public override object? Resolve(IFlowContext context, VarType type) => value;

    public override string ToString() => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
}

/// <summary>按名字引用的变量或资源；解析为上下文中同名变量，不存在时为 null。</summary>
public sealed class ResourceValue(string path) : ParamValue
{
    public static ResourceValue Empty { get; } = new(string.Empty);

    public string Path { get; } = path;

    public override bool IsEmpty => string.IsNullOrWhiteSpace(Path);

    public override object? Resolve(IFlowContext context, VarType type) => IsEmpty ? null : context.GetVariable(Path);

    public string ResolveNameOrDisplay(IFlowContext context) => Path;

    public override string ToString() => Path;
}
