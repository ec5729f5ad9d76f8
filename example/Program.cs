// The host's part, as the diagnostics agent would play it: loads the simulated machine named by the
// first argument and runs each job of the camera plug-in on it.
// Usage: Example <machine.json> [consumer] [sub-test key[:name=value,...]]...
using System.Reflection;
using Stubs;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins;
using Torritix.GalveVex.Plugins.Interface;
using UIEngine;

Machine.Current = Machine.Load(args[0]);
var plugin = new CameraDiagnostic(null);

// These item ids are later passed to the diagnostic method, so the run covers exactly the cameras
// listed here.
var itemIds = plugin.GetItemIds(CameraDiagnosticInfo.Guid);
itemIds.ForEach(itemId => Console.WriteLine($"item id: {itemId}"));
plugin.CollectData(CancellationToken.None).ForEach(entry => Console.WriteLine($"telemetry: {entry.ItemId} {entry.Data}"));
Console.WriteLine($"Hello face enabled: {plugin.GetHelloFaceDeviceInfo()}");

var uiEngine = new SimulatedUiEngine();
// Enum.Parse ignores case, so health gives HEALTH, and an unknown name throws. Each later argument
// is split at its first colon into a key and comma-separated name=value pairs. For example,
// idiag.camera.test.ircapturetest:exposure=33 gives one parameter named exposure with value 33. A
// pair without '=' gets a null value. With no such arguments, SubTests is an empty list, not null.
// DiagnosticType keeps its default.
var arguments = new CameraDiagnosticArguments
{
    DiagConsumer = args.Length > 1 ? Enum.Parse<DiagConsumerEnum>(args[1], true) : DiagConsumerEnum.SUPPORT,
    SubTests = args.Skip(2).Select(arg => arg.Split(':', 2)).Select(keyAndParameters => new SubTestInfo
    {
        Key = keyAndParameters[0],
        Parameters = keyAndParameters.Length < 2 ? [] : keyAndParameters[1].Split(',').Select(parameter => parameter.Split('=', 2))
            .Select(nameAndValue => new SubTestParameter { Name = nameAndValue[0], Value = nameAndValue.ElementAtOrDefault(1) }).ToList()
    }).ToList(),
    UiEngineInterfaceProxy = uiEngine
};
var progress = new PrintedProgress();
using var cancellation = new CancellationTokenSource();
// Setting e.Cancel stops Ctrl+C from ending the process, and the token handed to the diagnostic
// method is cancelled instead.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };

// The method is found by its attribute, the way the agent finds it, and non-public methods are
// included. Single throws unless exactly one instance method carries the attribute.
var diagnosticMethod = typeof(CameraDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
// This starts empty, so the lines after the try still run, printing no results, when the run ends
// in cancellation.
List<DiagnosticsDatatypeItem<CameraDiagnosticResult>> results = [];
try
{
    // Invoke returns object, so the result is cast to the task type. The argument order must match
    // the method's parameters: item ids, arguments, progress, token.
    results = await (Task<List<DiagnosticsDatatypeItem<CameraDiagnosticResult>>>)diagnosticMethod.Invoke(plugin, [itemIds, arguments, progress, cancellation.Token]);
}
catch (OperationCanceledException)
{
    // Only cancellation is caught here; any other exception propagates and ends the program.
    Console.WriteLine("cancelled: the run was stopped before its last device");
}
// These are the UI engine's recorded calls in call order: test id, device string and parameters.
uiEngine.Invocations.ForEach(invocation => Console.WriteLine(
    $"UI engine ran test {invocation.TestId} on {invocation.Device} {string.Join(",", invocation.Parameters.Select(parameter => $"{parameter.Name}={parameter.Value}"))}"));
results.ForEach(result => Console.WriteLine($"result: {result.ItemId} {result.Data.OverallResult.ResultString} {result.Data.OverallResult.Result}"));

// Prints each update as it is reported; Progress<T> would post them to the thread pool, out of order.
class PrintedProgress : IProgress<ProgressUpdate>
{
    /// <summary>
    /// A null OverallProgress prints as nothing, because interpolation renders a null int? as
    /// empty.
    /// </summary>
    public void Report(ProgressUpdate update) => Console.WriteLine(
        $"progress: {update.DeviceId} {update.TestName} {update.Result} progress {update.Progress} overall {update.OverallProgress} completed {update.IsDiagnosticCompleted}");
}
