// Stand-in of the host platform's SDK (no registry serves it): registration attributes the host
// reads when it loads a plug-in.
namespace SDM.Plugin.SDK.Registration;

/// <summary>每次使用创建新实例。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TransientAttribute : Attribute;

/// <summary>以 TService 注册为单例。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute<TService> : Attribute;
