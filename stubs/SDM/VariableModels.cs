// Stand-in of the host platform's SDK (no registry serves it): variable types.
namespace SDM.Variable.Models;

/// <summary>变量类型。</summary>
public enum VarType
{
    Int,
    Double,
    Bool
}
