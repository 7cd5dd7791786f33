// Example host: does the host platform's part for the plug-in over the stand-ins of stubs/SDM:
// registration, start-up of the runtime participants, and running the steps of a flow file.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Plugin.FlowNodes.Motion.Nodes;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Simulation;

// Exactly two arguments, the machine file and the flow file, are required. Anything else exits
// with code 2, which is kept apart from the 1 returned for a failed step.
if (args.Length != 2)
{
    Console.Error.WriteLine("用法: dotnet run --project example -- <machine.json> <flow.json>");
    return 2;
}

// The definition captured here builds both the handle table and the endpoint directory, so both
// come from one snapshot of the machine file.
var machine = new MachineDefinitionFile(args[0]);
var definition = machine.Capture();
var hardware = HandleTable.FromDefinition(definition);
var slotMaps = new SlotMapRegistry();
// The coordinator receives the same handle table and slot-map registry instances that are
// registered, so it shares their state with anything the plug-in resolves.
var services = new ServiceCollection()
    .AddSingleton<IMachineDocument>(machine)
    .AddSingleton<IActiveMachineDefinition>(machine)
    .AddSingleton<ILogService, ConsoleLogService>()
    .AddSingleton<IHardwareHandleTable>(hardware)
    .AddSingleton<ISlotMapRegistry>(slotMaps)
    .AddSingleton<IMotionAxisCoordinator>(new SimulatedCoordinator(hardware, slotMaps))
    .AddSingleton<IEndpointDirectory>(new EndpointDirectory(definition));

// 扫描插件程序集：[Singleton<T>] 注册为 T，运行时参与者注册为 ISdmRuntimeParticipant，流程节点按 Tag 保存。
var nodeTypes = new Dictionary<string, Type>();
foreach (var type in typeof(HomeNode).Assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }))
{
    foreach (var attribute in type.GetCustomAttributes())
    {
        var attributeType = attribute.GetType();
        // A generic attribute has no single type to test against, so its open definition is
        // compared and its type argument becomes the service type.
        if (attributeType.IsGenericType && attributeType.GetGenericTypeDefinition() == typeof(SingletonAttribute<>))
            services.AddSingleton(attributeType.GetGenericArguments()[0], type);
        if (attribute is FlowNodeAttribute flowNode)
            nodeTypes[flowNode.Tag] = type;
    }

    // A class with both [Singleton<T>] and this interface gets two registrations, and the
    // container builds one instance per registration.
    if (typeof(ISdmRuntimeParticipant).IsAssignableFrom(type))
        services.AddSingleton(typeof(ISdmRuntimeParticipant), type);
}

using var provider = services.BuildServiceProvider();
var participants = provider.GetServices<ISdmRuntimeParticipant>().ToArray();
// Each phase finishes for every participant before the next one starts: all initialize, then all
// start, then all ready.
foreach (var participant in participants)
    await participant.InitializeAsync(CancellationToken.None);
foreach (var participant in participants)
    await participant.StartAsync(CancellationToken.None);
foreach (var participant in participants)
    await participant.OnApplicationReadyAsync(CancellationToken.None);

foreach (var options in provider.GetServices<IParamOptionsProvider>())
{
    var items = options.Provide(new ParamOptionsQuery()).Select(option => $"{option.Label}({option.Value})");
    Console.WriteLine($"选项 {options.Name}: {string.Join("，", items)}");
}

using var flow = JsonDocument.Parse(File.ReadAllText(args[1]));
// The optional "variables" object seeds the context through Literal, so 3 becomes an int, 2.5 a
// double and a nested object null.
var context = new FlowContext(flow.RootElement.TryGetProperty("variables", out var variables)
    ? variables.EnumerateObject().ToDictionary(variable => variable.Name, variable => Literal(variable.Value))
    : null);
var exitCode = 0;
var number = 0;
foreach (var step in flow.RootElement.GetProperty("steps").EnumerateArray())
{
    var tag = step.GetProperty("node").GetString()!;
    // A tag with no registered node throws KeyNotFoundException. Each step gets a new node
    // instance, with its constructor arguments taken from the provider.
    var node = (FlowNodeBase)ActivatorUtilities.CreateInstance(provider, nodeTypes[tag]);
    if (step.TryGetProperty("params", out var parameters))
        Bind(node, parameters);

    Console.WriteLine($"步骤{++number} {node.Name}（{tag}）");
    var result = await node.ExecuteAsync(context);
    Console.WriteLine(result.IsSuccess ? $"  成功 {result.OutputKey}: {Show(result.Result)}" : $"  失败: {result.ErrorMessage}");
    // The first failing step ends the run with code 1, but the variables are still printed and the
    // participants are still stopped.
    if (!result.IsSuccess)
    {
        exitCode = 1;
        break;
    }
}

Console.WriteLine("变量:");
foreach (var (name, value) in context.Variables)
    Console.WriteLine($"  {name} = {Show(value)}");
foreach (var participant in participants)
    await participant.StopAsync(CancellationToken.None);
return exitCode;

// 按 JSON 设置同名属性：字面量为 LiteralValue，{ "var": 名称 } 为变量引用，ResourceValue 取字符串路径，枚举按名字。
static void Bind(object target, JsonElement values)
{
    foreach (var value in values.EnumerateObject())
    {
        // Keys must match a property name exactly, case included; an unknown key throws.
        var property = target.GetType().GetProperty(value.Name) ?? throw new InvalidOperationException($"{target.GetType().Name} 没有参数 {value.Name}");
        // The current value is passed in so that a nested object is bound into the node's existing
        // instance rather than a new one.
        property.SetValue(target, Convert(value.Value, property.PropertyType, property.GetValue(target)));
    }
}

// For a ParamValue property, {"var":"count"} gives ResourceValue("count") and 5 gives
// LiteralValue(5). For a ResourceValue property, the plain string "count" is taken as the path.
static object? Convert(JsonElement json, Type type, object? current)
{
    if (type == typeof(ParamValue) || type == typeof(ResourceValue))
    {
        if (json.ValueKind == JsonValueKind.Object)
            return new ResourceValue(json.GetProperty("var").GetString()!);
        return type == typeof(ResourceValue) ? new ResourceValue(json.GetString()!) : new LiteralValue(Literal(json));
    }

    if (type.IsEnum)
        return Enum.Parse(type, json.GetString()!);
    // Only List<T> is treated as a collection; each element is converted with no existing
    // instance.
    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
    {
        var list = (IList)Activator.CreateInstance(type)!;
        foreach (var item in json.EnumerateArray())
            list.Add(Convert(item, type.GetGenericArguments()[0], null));
        return list;
    }

    if (json.ValueKind != JsonValueKind.Object)
        return json.Deserialize(type);
    var instance = current ?? Activator.CreateInstance(type)!;
    Bind(instance, json);
    return instance;
}

// Numbers that fit in Int32 become int and others become double, so 3000000000 is a double.
// Arrays, objects and null all give null.
static object? Literal(JsonElement json) => json.ValueKind switch
{
    JsonValueKind.Number => json.TryGetInt32(out var integer) ? integer : json.GetDouble(),
    JsonValueKind.True or JsonValueKind.False => json.GetBoolean(),
    JsonValueKind.String => json.GetString(),
    _ => null
};

static string Show(object? value) => value switch
{
    null => "null",
    IDictionary dictionary => "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(key => $"{key}={Show(dictionary[key])}")) + "}",
    _ => System.Convert.ToString(value, CultureInfo.InvariantCulture)!
};
