/*
 * Exercises the camera plug-in against the simulated machine. Each test first replaces
 * Machine.Current, then calls the plug-in directly or through Run, which invokes the attributed
 * diagnostic method with a SimulatedUiEngine and a Recorder. Assertions read three outputs: the
 * returned results, the UI engine's Invocations in call order, and the progress updates in report
 * order. Helpers build PnP devices, a one-camera machine and USB ports, so each test states only
 * what differs from them.
 */
using System.Reflection;
using Stubs;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Utilities.WindowsPlatform;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins;
using Torritix.GalveVex.Plugins.Interface;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.TelemetryData;
using UIEngine;
using Windows.Devices.Enumeration;
using Xunit;

// Every test sets the one static simulated machine, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CameraDiagnosticTests
{
    /// <summary>
    /// Both ids carry an MI_00 interface part. Item ids are expected to be Webcam_ plus the id, and
    /// the UI engine is expected to receive the id with :0 appended.
    /// </summary>
    const string CameraId = @"USB\VID_0BDA&PID_5634&MI_00\6&1A2B3C4D&0&0000";
    const string WebcamId = @"USB\VID_046D&PID_085B&MI_00\7&2F1E3D4C&0&0000";
    const string PreviewTest = "idiag.camera.test.camerapreviewtest";
    const string IRTest = "idiag.camera.test.ircapturetest";

    /// <summary>
    /// The hardware id is the instance id cut at its last backslash, with REV_0012 inserted before
    /// MI_. For example, USB\VID_0BDA&amp;PID_5634&amp;MI_00\... gives
    /// USB\VID_0BDA&amp;PID_5634&amp;REV_0012&amp;MI_00, from which telemetry is expected to read
    /// vendor 0BDA and revision 0012. The class defaults to the camera class GUID.
    /// </summary>
    static DeviceEnumeration.DeviceInformation Pnp(string deviceId, int problemCode = 0, Guid? classGuid = null) => new()
    {
        ClassGuid = classGuid ?? WindowsNativeConstants.GUID_DEVCLASS_CAMERA,
        DeviceId = deviceId,
        Name = "Camera " + deviceId,
        PnPClass = "Camera",
        HardwareIds = [deviceId[..deviceId.LastIndexOf('\\')].Replace("&MI_", "&REV_0012&MI_")],
        ProblemCode = problemCode
    };

    /// <summary>
    /// This machine has one camera device with one front endpoint, no USB ports and no outcomes, so
    /// every UI test ends PASS; Hello face is off.
    /// </summary>
    static Machine OneCamera() => new() { PnpDevices = [Pnp(CameraId)], VideoCaptures = [new(CameraId, "Front camera", Panel.Front)] };

    /// <summary>
    /// A null DeviceId stands for an empty port, since GetDevice then returns null.
    /// </summary>
    static USBPort Port(int number, string speed, string deviceId, bool isHub = false) => new() { PortNumber = number, Speed = speed, DeviceId = deviceId, IsHub = isHub };

    /// <summary>
    /// Keeps each update object as reported, not a copy, and optionally runs a callback on it; the
    /// cancellation test uses that callback to cancel mid-run.
    /// </summary>
    class Recorder(Action<ProgressUpdate> onReport = null) : IProgress<ProgressUpdate>
    {
        public List<ProgressUpdate> Updates { get; } = [];

        public void Report(ProgressUpdate update)
        {
            Updates.Add(update);
            onReport?.Invoke(update);
        }
    }

    // Runs the [DiagnosticMethod] method as the agent does, on the item ids that the plug-in lists.
    static async Task<(List<DiagnosticsDatatypeItem<CameraDiagnosticResult>>, SimulatedUiEngine, Recorder)> Run(
        DiagConsumerEnum consumer = DiagConsumerEnum.SUPPORT, List<SubTestInfo> subTests = null, List<string> itemIds = null,
        Action<ProgressUpdate> onReport = null, CancellationToken cancellationToken = default)
    {
        var plugin = new CameraDiagnostic(null);
        var uiEngine = new SimulatedUiEngine();
        var recorder = new Recorder(onReport);
        var arguments = new CameraDiagnosticArguments { DiagConsumer = consumer, SubTests = subTests, UiEngineInterfaceProxy = uiEngine };
        // Only non-public instance methods are searched, so the diagnostic method is expected to
        // be non-public. Single fails the test unless exactly one such method has the attribute.
        var method = typeof(CameraDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
        var mappedIds = plugin.GetItemIds(CameraDiagnosticInfo.Guid);
        // Passing explicit item ids lets a test cover devices that have no endpoint and so would
        // not be listed.
        var results = await (Task<List<DiagnosticsDatatypeItem<CameraDiagnosticResult>>>)method.Invoke(plugin, [itemIds ?? mappedIds, arguments, recorder, cancellationToken]);
        return (results, uiEngine, recorder);
    }

    [Fact]
    public void ItemIdsKeyEachCameraAndAddThePanelWhenOneDeviceHasSeveralEndpoints()
    {
        Machine.Current = new Machine
        {
            VideoCaptures = [new(CameraId, "Front camera", Panel.Front), new(CameraId, "Back camera", Panel.Back), new(WebcamId, "Webcam", null)]
        };

        // Two endpoints share CameraId at the Front and Back panels, so each gets its panel as a
        // suffix, while the webcam's single endpoint keeps the plain key. Sorting ordinally keeps
        // the assertion independent of listing order.
        var itemIds = new CameraDiagnostic(null).GetItemIds(CameraDiagnosticInfo.Guid);

        Assert.Equal(["Webcam_" + WebcamId, "Webcam_" + CameraId + "_Back", "Webcam_" + CameraId + "_Front"], itemIds.Order(StringComparer.Ordinal));

        // Two endpoints at one panel: the first keeps the plain key, and no camera is lost.
        Machine.Current = Machine.Current with { VideoCaptures = [new(CameraId, "Front camera", Panel.Front), new(CameraId, "Other camera", Panel.Front), new(WebcamId, "Webcam", null)] };
        // Two CameraId endpoints at the same panel must still give two distinct ids: one plain and
        // one ending _Front.
        Assert.Equal(["Webcam_" + WebcamId, "Webcam_" + CameraId, "Webcam_" + CameraId + "_Front"], new CameraDiagnostic(null).GetItemIds(CameraDiagnosticInfo.Guid).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void TelemetryHasOneEntryPerEndpointWithItsNameIdsAndUsbPort()
    {
        Machine.Current = new Machine
        {
            PnpDevices = [Pnp(CameraId)],
            VideoCaptures = [new(CameraId, "Front camera", Panel.Front), new(CameraId, "Back camera", Panel.Back)],
            UsbControllers = [new() { Ports = [Port(1, "UsbHighSpeed", null), Port(3, "UsbSuperSpeed", @"USB\VID_0BDA&PID_5634\5&2C3D4E5F&0&3")] }]
        };

        // The entries are compared unsorted, so telemetry is expected in endpoint order.
        var entries = new CameraDiagnostic(null).CollectData(CancellationToken.None);

        Assert.Equal(["Webcam_" + CameraId + "_Front", "Webcam_" + CameraId + "_Back"], entries.Select(entry => entry.ItemId));
        var infos = entries.Select(entry => (CameraDeviceInfo)entry.Data).ToList();
        Assert.Equal(["Front camera", "Back camera"], infos.Select(info => info.Name));
        Assert.All(infos, info =>
        {
            // Both endpoints belong to one PnP device, so they share the vendor and revision
            // parsed from its hardware id.
            Assert.Equal(("0BDA", "0012", CameraId), (info.VendorID, info.Revision, info.DeviceInstanceId));
            // Port 3's device id carries the camera's VID and PID, and its UsbSuperSpeed is
            // expected to give USBv3 and 900 mA. Port 1 is empty.
            Assert.Equal((3, USBVersion.USBv3, 900), (info.ParentPort, info.USBVersion, info.MaxPowerConsumptionInmA));
        });
    }

    [Fact]
    public void UsbVersionAndCurrentFollowThePortSpeedOfCamerasOnRootHubPortsOnly()
    {
        // The third camera's port is marked as a hub, so its speed must not be used even though
        // its id matches.
        const string HubbedId = @"USB\VID_1111&PID_2222&MI_00\8&1&0&0000";
        Machine.Current = new Machine
        {
            PnpDevices = [Pnp(CameraId), Pnp(WebcamId), Pnp(HubbedId)],
            VideoCaptures = [new(CameraId, "Camera", null), new(WebcamId, "Webcam", null), new(HubbedId, "Hubbed", null)],
            UsbControllers = [new() { Ports = [Port(2, "UsbFullSpeed", @"USB\VID_0BDA&PID_5634\5&1"), Port(4, "UsbHighSpeed", @"USB\VID_046D&PID_085B\5&2"), Port(5, "UsbSuperSpeed", @"USB\VID_1111&PID_2222\5&3", isHub: true)] }]
        };

        var infos = new CameraDiagnostic(null).CollectData(CancellationToken.None).Select(entry => (CameraDeviceInfo)entry.Data);

        // The expected mapping is UsbFullSpeed to USBv1 and 100 mA, and UsbHighSpeed to USBv2 and
        // 500 mA. The hub port gives port 0, USBNotSet and 0 mA.
        Assert.Equal([(2, USBVersion.USBv1, 100), (4, USBVersion.USBv2, 500), (0, USBVersion.USBNotSet, 0)],
            infos.Select(info => (info.ParentPort, info.USBVersion, info.MaxPowerConsumptionInmA)));
    }

    [Fact]
    public async Task CameraTestsRunInTurnAndTheRunEndsCompletedAtFullProgress()
    {
        Machine.Current = OneCamera();

        var (results, uiEngine, recorder) = await Run();

        // With the SUPPORT consumer and no sub-tests, tests 1 to 5 run in that order.
        Assert.Equal([1, 2, 3, 4, 5], uiEngine.Invocations.Select(invocation => (int)invocation.TestId));
        Assert.All(uiEngine.Invocations, invocation => Assert.Equal(CameraId + ":0", invocation.Device));
        var result = Assert.Single(results);
        Assert.Equal(("Webcam_" + CameraId, "PASS", true), (result.ItemId, result.Data.OverallResult.ResultString, result.Data.OverallResult.Result));
        // The last update carries overall progress 100 and the completed flag.
        Assert.Equal((100, true), (recorder.Updates[^1].OverallProgress, recorder.Updates[^1].IsDiagnosticCompleted));
    }

    [Fact]
    public async Task AFailingCameraTestFailsTheDevicesResult()
    {
        // SimulatedUiEngine applies this outcome to test 3 on any device whose string contains
        // VID_0BDA, ignoring case, which here is the one camera.
        Machine.Current = OneCamera() with { Outcomes = [new(3, "VID_0BDA", "FAIL", ["D1704-0001"])] };

        var (results, _, recorder) = await Run();

        Assert.Equal(("FAIL", false), (results[0].Data.OverallResult.ResultString, results[0].Data.OverallResult.Result));
        // Test 3 is named Luminance Depth Test. Its update at Progress 100 carries FAIL, and the
        // device's overall result becomes FAIL with Result false.
        Assert.Equal(ResultType.FAIL, recorder.Updates.Single(update => update.TestName == "Luminance Depth Test" && update.Progress == 100).Result);
    }

    [Fact]
    public async Task AMissingDeviceAndADriverErrorAreReportedWithoutRunningTests()
    {
        // The camera class holds one device with problem code 10 and no endpoints, so the item ids
        // are passed in. WebcamId has no PnP device at all.
        Machine.Current = new Machine { PnpDevices = [Pnp(CameraId, problemCode: 10)] };

        var (results, uiEngine, recorder) = await Run(itemIds: ["Webcam_" + CameraId, "Webcam_" + WebcamId]);

        Assert.Empty(results);
        Assert.Empty(uiEngine.Invocations);
        // Neither device reaches the UI engine or gets a result. Overall progress is 50 after the
        // first of the two devices and 100 after the second.
        Assert.Equal([("Webcam_" + CameraId, ResultType.DRIVER_ERROR, 50), ("Webcam_" + WebcamId, ResultType.NO_DEVICE, 100)],
            recorder.Updates.Select(update => (update.DeviceId, update.Result, update.OverallProgress ?? 0)));
    }

    [Fact]
    public async Task HealthSubTestsRunTheIRTestWithItsParametersAndReportAnUnknownKeyAsNotSupported()
    {
        // Hello face is on, and a biometric-class device with a Hello face driver id is present.
        // The next test shows that without this device the IR test is not run.
        Machine.Current = OneCamera() with
        {
            HelloFace = true,
            PnpDevices = [Pnp(CameraId), Pnp(@"ROOT\WindowsHelloFaceSoftwareDriver\0000", classGuid: WindowsNativeConstants.GUID_DEVCLASS_BIOMETRIC)]
        };
        List<SubTestInfo> subTests = [new() { Key = PreviewTest }, new() { Key = IRTest, Parameters = [new() { Name = "exposure", Value = "33" }] }, new() { Key = "idiag.camera.test.unknown" }];

        var (results, uiEngine, recorder) = await Run(DiagConsumerEnum.HEALTH, subTests);

        // Under HEALTH only the listed keys run: preview as test 1 with no parameters, and IR as
        // test 6 with exposure=33 passed through. The unknown key invokes nothing.
        Assert.Equal([(1, ""), (6, "exposure=33")], uiEngine.Invocations.Select(invocation => ((int)invocation.TestId, string.Join(",", invocation.Parameters.Select(p => $"{p.Name}={p.Value}")))));
        Assert.Contains(recorder.Updates, update => update.TestKey == "idiag.camera.test.unknown" && update.Result == ResultType.NOT_SUPPORTED);
        // One NOT_SUPPORTED sub-test makes the device's result NOT_SUPPORTED, even though the
        // tests that ran passed.
        Assert.Equal(("NOT_SUPPORTED", false), (results[0].Data.OverallResult.ResultString, results[0].Data.OverallResult.Result));
        var last = recorder.Updates[^1];
        // The final update belongs to the IR test, although the unknown key is listed after it.
        Assert.Equal((IRTest, 100, true), (last.TestKey, last.OverallProgress, last.IsDiagnosticCompleted));
    }

    [Fact]
    public async Task WithoutTheIRDeviceTheIRTestIsNotSupportedAndNotRun()
    {
        // Hello face is on, but there is no biometric device, only the camera.
        Machine.Current = OneCamera() with { HelloFace = true };

        var (results, uiEngine, recorder) = await Run(DiagConsumerEnum.HEALTH, [new() { Key = IRTest }]);

        Assert.Empty(uiEngine.Invocations);
        Assert.Contains(recorder.Updates, update => update.TestKey == IRTest && update.Result == ResultType.NOT_SUPPORTED);
        Assert.Equal("NOT_SUPPORTED", results[0].Data.OverallResult.ResultString);
    }

    [Fact]
    public async Task CancellingMarksTheRemainingTestsErrorWithoutRunningThem()
    {
        Machine.Current = OneCamera();
        using var cancellation = new CancellationTokenSource();

        // The callback cancels at the first update with Progress 100, which is when test 1
        // finishes, so only test 1 reaches the UI engine.
        var (results, uiEngine, recorder) = await Run(onReport: update => { if (update.Progress == 100) cancellation.Cancel(); }, cancellationToken: cancellation.Token);

        Assert.Single(uiEngine.Invocations);
        // The four remaining tests, named in order, are reported as ERROR instead of running.
        // Distinct allows more than one ERROR update per test.
        Assert.Equal(["CaptureTo File Test", "Luminance Depth Test", "RGB Color Depth Test", "Edge Detection Test"],
            recorder.Updates.Where(update => update.Result == ResultType.ERROR).Select(update => update.TestName).Distinct());
        Assert.True(recorder.Updates[^1].IsDiagnosticCompleted);
        // The run still returns a result, ERROR with Result false, rather than throwing
        // OperationCanceledException.
        Assert.Equal(("ERROR", false), (results[0].Data.OverallResult.ResultString, results[0].Data.OverallResult.Result));
    }

    [Fact]
    public void TheHelloFaceCheckFollowsTheMachine()
    {
        // GetHelloFaceDeviceInfo follows the machine's HelloFace flag both ways, each time on a
        // new plug-in.
        Machine.Current = new Machine { HelloFace = true };
        Assert.True(new CameraDiagnostic(null).GetHelloFaceDeviceInfo());

        Machine.Current = new Machine { HelloFace = false };
        Assert.False(new CameraDiagnostic(null).GetHelloFaceDeviceInfo());
    }
}
