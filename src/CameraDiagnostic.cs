/*
 * Runs a camera diagnostic over a list of item ids and reports per-device results and progress.
 * RunCameraDiagAsync checks each camera's status, skips missing devices or devices with driver
 * errors, and awaits RunCameraTestAsync for each remaining device in turn. For each device,
 * RunCameraTestAsync builds the list of subtests, starts each one through the UI engine proxy, and
 * polls once a second until the test reports a status. It then folds the statuses into one overall
 * result. Several fields are shared across these calls: the consumer, IRtestcount,
 * lastOverallProgressReported, hasExceptionOccured and the proxy. GetItemIds must run before any
 * test, because the item id map stays null until then.
 */
#define INCLUDE_VERBOSE

using Torritix.Client.Framework.Annotations;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.PluginInterfaces;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Common.Utilities.WindowsPlatform;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;
using Torritix.GalveVex.InboxTelemetryPluginloader.Logger;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins.Interface;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using DiagWrapper;
using UIEngine;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Management;
using System.Linq;
using Torritix.GalveVex.Common.Utilities.Extensions;
using Google.Protobuf.WellKnownTypes;
using Torritix.GalveVex.Common.Utilities.Helpers;

namespace Torritix.GalveVex.Plugins
{
    [Plugin(
       Id,
       Name,
       Version = Version,
       Description = Description)]
    public partial class CameraDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{b5069840-4959-4e35-83e5-f142c4e7ea2e}";
        private const string Name = "Camera Diagnostics Plugin";
        /// <summary>
        /// Passed to the base constructor, which supplies the _log used throughout.
        /// </summary>
        private const string LogId = "CamDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run the camera diagnostic test";

        /// <summary>
        /// Created in the constructor; it supplies the item id map and the telemetry returned by
        /// CollectData.
        /// </summary>
        private ICameraRetriever _retriever;

        internal const string ErrorMessage = "Failure during the Camera diagnostic";
        internal const string CollectErrorMessage = "Failure executing the Camera Telemetry Data Collection.";
        /// <summary>
        /// Sent as the first argument of every InvokeUI call, whichever subtest is started.
        /// </summary>
        internal const string IdmName = "CameraIDM";

        private ICameraDiagWrapperHelper _cameraWrapperHelper = null;
        /// <summary>
        /// Numbering starts at 1, so CameraPreviewTest is 1 and IRCaptureTest is 6. These values
        /// become each DIAGNOSTIC_INFO's SubTestId, which InvokeUI receives as a UInt16. The member
        /// count, 6, is the default totalTests.
        /// </summary>
        private enum CameraTests { CameraPreviewTest = 1, CapturetoFileTest, LuminanceDepthTest, RGBColorDepthTest, EdgeDetectionTest, IRCaptureTest }

        /// <summary>
        /// Created on first use, and the stored instance is reused after that. The cancel
        /// registration in RunCameraTestAsync goes through this property, so it sets the flag on
        /// the same helper the other calls use.
        /// </summary>
        private ICameraDiagWrapperHelper CameraDiagWrapperHelper => LazyInitializer.EnsureInitialized(ref _cameraWrapperHelper, () => new CameraDiagWrapperHelper());

        /// <summary>
        /// Stays null until GetItemIds runs. Each call to GetItemIds replaces it, so the retriever
        /// is queried again.
        /// </summary>
        private Lazy<Dictionary<string, string>> _itemIdMap;
        /// <summary>
        /// Copied from the arguments at the start of each run. When it is null, RunCameraTestAsync
        /// starts no subtests.
        /// </summary>
        uiEngineServerInterfaces _uiEngineInterfaceProxy;

        public CameraDiagnostic(IAgent agent) : base(LogId, Torritix.GalveVex.Metadata.CameraDiagnosticInfo.Guid)
        {
            // _log is already usable here because the base constructor runs before this body.
            _retriever = new CameraRetriever(_log);
            _log.Verbose($"Constructed {nameof(CameraDiagnostic)}");
        }

        /// <summary>
        /// Builds a new lazy map and reads .Value at once, so the retriever runs on every call. The
        /// returned ids are the map's keys.
        /// </summary>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            _itemIdMap = new Lazy<Dictionary<string, string>>(() =>
            {
                return _retriever.GetCameraDeviceIds();
            });
            // If the retriever returns a null dictionary, the caller gets null, not an empty list.
            return _itemIdMap.Value?.Keys.ToList();
        }

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.CollectData(cancellationToken);
        }

        /// <summary>
        /// Turns a caller's item id into the value that InvokeUI needs. An id that is not a key
        /// throws InvalidOperationException, which RunCameraTestAsync's catch turns into
        /// GENERIC_ERROR. If GetItemIds has not run, _itemIdMap is null and the lookup throws
        /// before the key check.
        /// </summary>
        private string GetItemIdMappedValue(string dtpItemId)
        {
            if (!_itemIdMap.Value.ContainsKey(dtpItemId))
            {
                throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
            }

            return _itemIdMap.Value[dtpItemId];
        }

        /// <summary>
        /// This name and the key from GetTestKey label the device-level updates in
        /// RunCameraDiagAsync: the status check, no-device and driver-error reports.
        /// </summary>
        private string GetTestName()
        {
            return "Camera - Functional Tests";
        }

        private string GetTestKey()
        {
            return "idiag.camera.test";
        }
        /// <summary>
        /// Overall progress already credited to earlier devices in the current run. Each device's
        /// per-test figure is added to it, and it is reset to 0 at the start of every
        /// RunCameraDiagAsync.
        /// </summary>
        int? lastOverallProgressReported = 0;
        /// <summary>
        /// Set by the catch in RunCameraTestAsync, read by its finally block, and cleared there
        /// before the next device.
        /// </summary>
        bool hasExceptionOccured;
        /// <summary>
        /// Copied from the arguments at the start of each run. HEALTH turns on the subtest-name
        /// lookup and the optional IR Capture Test.
        /// </summary>
        private DiagConsumerEnum DiagnosticConsumer;
        /// <summary>
        /// Written only on the HEALTH path of GetCameraDiagnostics: 1 when the IR test was added
        /// for the current device, otherwise 0. RunCameraTestAsync reads it to decide whether a
        /// requested IR key gets a not-supported report.
        /// </summary>
        private int IRtestcount;

        /// <summary>
        /// Compared against biometric-class device ids without regard to case.
        /// </summary>
        private string IR_DEVICEID = "ROOT\\WINDOWSHELLOFACESOFTWAREDRIVER\\0000";

        // True when the IR device is present among the biometric-class PnP devices.
        private bool DetectIRDeviceID()
        {
            // The enumeration fills this list in place; an empty list makes the check below false.
            var devicesInformation = new List<DeviceEnumeration.DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(WindowsNativeConstants.GUID_DEVCLASS_BIOMETRIC.ToString(), devicesInformation);
            return devicesInformation.Any(device => string.Equals(device.DeviceId, IR_DEVICEID, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Entry point for the diagnostic. Devices are handled in the order GetDeviceStatus returns
        /// them, and only devices that actually ran produce a result entry. The returned list can
        /// therefore be shorter than itemIDs.
        /// </summary>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<CameraDiagnosticResult>>> RunCameraDiagAsync(List<string> itemIDs, CameraDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            DiagnosticConsumer = arguments.DiagConsumer;
            var cameraDataType = new CameraDiagnosticResult().Metadata.GetDatatypeGuid();

            // Checks each requested id against the camera device class and yields entries carrying
            // Found, ErrorFound and instanceId.
            var deviceStatusList = GetDeviceStatus(cameraDataType, itemIDs, progress, GetTestName(), GetTestKey(), 0, WindowsNativeConstants.GUID_DEVCLASS_CAMERA, false);

            // With no status entries, no device test runs and an empty list is returned.
            if (!deviceStatusList.Any())
                return new List<DiagnosticsDatatypeItem<CameraDiagnosticResult>>();

            // Without this reset, overall progress from an earlier run would be added to this
            // run's figures.
            lastOverallProgressReported = 0;
            var results = new List<DiagnosticsDatatypeItem<CameraDiagnosticResult>>();
            var deviceIndex = 1;
            var totalDeviceCount = deviceStatusList.Count();
            // Stored before the loop because RunCameraTestAsync reads the field, not the
            // arguments.
            this._uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            foreach (var device in deviceStatusList)
            {
                // Each device's share of the whole run. With 3 devices the values are 33, 66 and
                // 100 in integer conversion. Skipped devices report theirs through the no-device
                // or driver-error update.
                var deviceProgress = (int)(deviceIndex * 100.0 / totalDeviceCount);

                if (!device.Found)
                {
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.instanceId, deviceProgress);
                }
                else if (device.ErrorFound)
                {
                    SendDeviceDriverErrorProgressUpdate(progress, GetTestName(), GetTestKey(), deviceProgress, device.instanceId);
                }
                else
                {
                    // Each device is awaited before the next one starts. The shared fields above
                    // depend on one device running at a time.
                    results.Add(new DiagnosticsDatatypeItem<CameraDiagnosticResult>(
                                        await RunCameraTestAsync(
                                                arguments,
                                                device.instanceId,
                                                progress,
                                                deviceIndex,
                                                totalDeviceCount,
                                                cancellationToken),
                                            device.instanceId,
                                            DateTimeOffset.UtcNow));
                }
                // Advances for skipped devices too, so later devices keep their position when
                // progress and completion are worked out.
                deviceIndex++;
            }
            return results;
        }

        /// <summary>
        /// Any exception from the wrapper is logged and treated as false, so the IR test is simply
        /// left out.
        /// </summary>
        public bool GetHelloFaceDeviceInfo()
        {
            bool helloFaceStatus = false;
            try
            {
                helloFaceStatus = CameraDiagWrapperHelper.IsHelloFaceEnabled();
            }
            catch (Exception ex)
            {
                _log.Error("GetHelloFaceDeviceInfo returned exception:" + ex.ToString());
            }

            return helloFaceStatus;
        }

        // Get the list of diagnostics for the camera device
        private List<DIAGNOSTIC_INFO> GetCameraDiagnosticsFullList()
        {
            try
            {
                // All six subtests, including the IR Capture Test. Used to resolve the HEALTH test
                // name and to tell a known subtest key from an unknown one.
                List<DIAGNOSTIC_INFO> cameraDiagnostics = new List<DIAGNOSTIC_INFO>()
                {
                     new DIAGNOSTIC_INFO("Camera Preview Test","D1701",(int)CameraTests.CameraPreviewTest,"Camera_CameraPreview_D1701", true,"idiag.camera.test.camerapreviewtest"),
                     new DIAGNOSTIC_INFO("CaptureTo File Test","D1703",(int)CameraTests.CapturetoFileTest,"Camera_CapturetoFile_D1703", false,"idiag.camera.test.capturetofiletest"),
                     new DIAGNOSTIC_INFO("Luminance Depth Test","D1704",(int)CameraTests.LuminanceDepthTest, "Camera_LuminanceDepth_D1704", false, "idiag.camera.test.luminancedepthtest"),
                     new DIAGNOSTIC_INFO("RGB Color Depth Test","D1705",(int)CameraTests.RGBColorDepthTest, "Camera_RGBColorDepth_D1705", false,"idiag.camera.test.rgbcolordepthtest"),
                     new DIAGNOSTIC_INFO("Edge Detection Test","D1706",(int)CameraTests.EdgeDetectionTest, "Camera_EdgeDetection_D1706",false,"idiag.camera.test.edgedetectiontest"),
                     new DIAGNOSTIC_INFO("IR Capture Test","D1708",(int)CameraTests.IRCaptureTest, "Camera_BiometricCamera_D1708",false, "idiag.camera.test.ircapturetest")
                };
                return cameraDiagnostics;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the subtests to run on one device: the five standard tests, plus the IR Capture
        /// Test for HEALTH consumers when Hello face is enabled and the IR device id is present.
        /// The IR test goes last, so it runs after the other five.
        /// </summary>
        private List<DIAGNOSTIC_INFO> GetCameraDiagnostics(string itemId)
        {
            try
            {
                List<string> obstructedItemIds = [itemId];

                List<DIAGNOSTIC_INFO> cameraDiagnostics = new List<DIAGNOSTIC_INFO>()
               {
                    new DIAGNOSTIC_INFO("Camera Preview Test","D1701",(int)CameraTests.CameraPreviewTest,"Camera_CameraPreview_D1701", true,"idiag.camera.test.camerapreviewtest"),
                    new DIAGNOSTIC_INFO("CaptureTo File Test","D1703",(int)CameraTests.CapturetoFileTest,"Camera_CapturetoFile_D1703", false,"idiag.camera.test.capturetofiletest"),
                    new DIAGNOSTIC_INFO("Luminance Depth Test","D1704",(int)CameraTests.LuminanceDepthTest, "Camera_LuminanceDepth_D1704", false, "idiag.camera.test.luminancedepthtest"),
                    new DIAGNOSTIC_INFO("RGB Color Depth Test","D1705",(int)CameraTests.RGBColorDepthTest, "Camera_RGBColorDepth_D1705", false,"idiag.camera.test.rgbcolordepthtest"),
                    new DIAGNOSTIC_INFO("Edge Detection Test","D1706",(int)CameraTests.EdgeDetectionTest, "Camera_EdgeDetection_D1706",false,"idiag.camera.test.edgedetectiontest")
               };

                // The IR check is made only for HEALTH consumers. For other consumers, IRtestcount
                // keeps whatever value it held before.
                if (DiagnosticConsumer == DiagConsumerEnum.HEALTH && obstructedItemIds.Contains(itemId))
                {
                    bool helloFaceStatus = GetHelloFaceDeviceInfo();
                    // Reset for each device so a previous device's IR result does not carry over.
                    IRtestcount = 0;
                    //Checking idiag support for Hellofacedevice and if IR Device is available as child device - ROOT\\WINDOWSHELLOFACESOFTWAREDRIVER\\0000
                    if (IRtestcount == 0 && helloFaceStatus && DetectIRDeviceID())
                    {
                        cameraDiagnostics.Add(new DIAGNOSTIC_INFO("IR Capture Test", "D1708", (int)CameraTests.IRCaptureTest, "Camera_BiometricCamera_D1708", false, "idiag.camera.test.ircapturetest"));
                        IRtestcount++;
                    }
                    else
                    {
                        // The log line calls DetectIRDeviceID again, which enumerates the
                        // biometric devices a second time.
                        _log.Debug($"{nameof(CameraDiagnostic)}:The IRDevice not detected {DetectIRDeviceID()}");
                    }
                }
                return cameraDiagnostics;
            }
            catch
            {
                throw;
            }
        }

        // Run the camera diagnostics test one by one
        private async Task<CameraDiagnosticResult> RunCameraTestAsync(CameraDiagnosticArguments arguments, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // Copied into the result unchanged.
            CameraDiagnosticType diagnosticType = arguments.GetDiagnosticType();
            DiagConsumerEnum diagConsumer = arguments.DiagConsumer;

            // The result starts as failed with an empty string; one of the branches below
            // overwrites it.
            CameraDiagnosticResult result = new CameraDiagnosticResult()
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty
                }
            };

            // Defaults used for the first RUNNING report. In HEALTH mode they are replaced by the
            // full-list entry matching the first SubTests key, when there is one.
            string testName = "Camera Preview Test";
            string testKey = "idiag.camera.test.camerapreviewtest";
            string diagId = "D1701";

            if (DiagnosticConsumer == DiagConsumerEnum.HEALTH)
            {
                // Only the first entry of SubTests is looked at. No subtests, or an unknown first
                // key, leaves the defaults in place.
                var camTest = GetCameraDiagnosticsFullList().FirstOrDefault(diagInfo => (arguments.SubTests?.Count > 0) ? arguments.SubTests.First().Key.Equals(diagInfo.DiagTestKey, StringComparison.OrdinalIgnoreCase) : false);
                if (camTest != null)
                {
                    testName = camTest.DiagTestName;
                    testKey = camTest.DiagTestKey;
                    diagId = camTest.DiagId;
                }
            }

            // A single ProgressUpdate is changed in place for the whole device. Every Report sends
            // a Clone, so a listener keeps the values it was sent and not later changes.
            ProgressUpdate progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                Result = ResultType.RUNNING,
                ResultKey = BaseDiagnostic.GetMappedResultKey(ResultType.RUNNING),
                TestName = testName,
                TestKey = testKey,
                StatusCode = diagId,
                REKey = string.Empty,
                DeviceId = itemId,
                ErrorCodeDescription = string.Empty,
                Duration = null
            };

            // Task.Run receives the token. If the token is already cancelled before the task
            // starts, the await below throws instead of running the body.
            var resultTask = Task.Run(async () =>
            {
                // On cancellation the wrapper's cancel flag is set. The using statement removes
                // the registration when the lambda exits.
                using var ctr = cancellationToken.Register(() => CameraDiagWrapperHelper.SetCancelFlag(true));
                try
                {
                    progress?.Report(progressData.Clone());
                    _log.Debug($"{nameof(CameraDiagnostic)}: Starting execution of {nameof(RunCameraTestAsync)}: {progressData.OverallProgress}% done");

                    // Defaults to 6, the CameraTests member count. It is replaced by the filtered
                    // count when SubTests is given.
                    int totalTests = System.Enum.GetValues(typeof(CameraTests)).Length;
                    List<string> testResults = new List<string>();
                    bool cameraDiagnosticExecuted = false;
                    RunTestCallback RunCallback = new RunTestCallback((CallbackData cbd) =>
                    {
                        progressData.Progress = cbd.PercentageComplete;
                        progress?.Report(progressData.Clone());
                    });

                    List<string> failureCodes = new List<string>();
                    string statusCode = string.Empty;
                    // With no proxy, no test runs, so cameraDiagnosticExecuted stays false and
                    // totalTests stays 6. The result then falls to the ABORTED branch.
                    if (_uiEngineInterfaceProxy != null)
                    {
                        int diagIndex = 0;
                        // Also sets IRtestcount for this device.
                        var diagnositics = GetCameraDiagnostics(itemId);
                        var diagnositicsFullList = GetCameraDiagnosticsFullList();

                        if (arguments.SubTests?.Count > 0)
                        {
                            // Keeps the device's tests whose keys were requested, in list order
                            // and not SubTests order. For example, requesting edge detection and
                            // then preview runs preview first.
                            diagnositics = diagnositics.Where(cameraSupportedTests => arguments.SubTests.Any(subtestConfig => string.Equals(subtestConfig.Key, cameraSupportedTests.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            // Can become 0 when no requested key matches. That case is handled
                            // after the loop.
                            totalTests = diagnositics.Count;
                            _log.Debug($"{nameof(CameraDiagnostic)}:Toatlsubtest count:{totalTests}");
                            // Reports each requested key that will not run, and adds a
                            // NOT_SUPPORTED entry to testResults for it.
                            foreach (var subTestInfo in arguments.SubTests)
                            {
                                string testStatusKey = string.Empty;
                                // This match is case-insensitive, like the filter above, so a kept
                                // key is not also reported as not supported.
                                if (!diagnositics.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    _log.Debug($"{nameof(CameraDiagnostic)}:DiagTestKey from wrapper:" + subTestInfo.Key);
                                    // A key that is in the full list but not in the device's list
                                    // can only be the IR capture key. It is reported under the
                                    // name "IR Capture Test" unless IRtestcount is 1.
                                    if (diagnositicsFullList.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                    {
                                        if (IRtestcount != 1)
                                        {
                                            testStatusKey = "NotSupported";
                                            testResults.Add(BaseDiagnostic.GetMappedResultKey(ResultType.NOT_SUPPORTED));
                                            SendNotSupportedProgressUpdate(progress, "IR Capture Test", subTestInfo.Key, testStatusKey);
                                        }
                                    }
                                    else
                                    {
                                        // A key that matches no known subtest is reported under
                                        // the name "NotApplicable".
                                        testStatusKey = "NotSupported";
                                        testResults.Add(BaseDiagnostic.GetMappedResultKey(ResultType.NOT_SUPPORTED));
                                        SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, testStatusKey);
                                    }
                                }
                            }
                        }

                        // Tests run one after another; each waits until its status is available.
                        foreach (var diagnosticInfo in diagnositics)
                        {
                            // The 1-based position of this test, used for overall progress and for
                            // the completion check.
                            int currentCompletedTests = ++diagIndex;
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = diagnosticInfo.DiagTestName;
                            progressData.TestKey = diagnosticInfo.DiagTestKey;
                            // Clears the previous test's per-test fields before sending the
                            // UNKNOWN start report.
                            progressData.Progress = 0;
                            progressData.Result = ResultType.UNKNOWN;
                            progressData.Duration = null;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.REKey = diagnosticInfo.REKey;
                            progress?.Report(progressData.Clone());

                            // After cancellation, each remaining test is marked ERROR without
                            // being run, and ERROR is what is added to testResults below.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                progressData.Result = ResultType.ERROR;
                                progressData.ResultKey = BaseDiagnostic.GetMappedResultKey(progressData.Result);
                                statusCode = progressData.ResultKey;
                            }
                            else
                            {
                                // Only the IR capture test gets parameters, and only for HEALTH
                                // consumers with SubTests; every other test receives an empty
                                // list.
                                List<SubTestParam> configParameters = new List<SubTestParam>();

                                if (diagConsumer == DiagConsumerEnum.HEALTH)
                                {
                                    if (arguments.SubTests?.Count > 0)
                                    {
                                        // SingleOrDefault throws if two SubTests entries match the
                                        // same key without regard to case. That exception reaches
                                        // the catch and becomes GENERIC_ERROR.
                                        SubTestInfo subTestInfo = arguments.SubTests?.SingleOrDefault(x => string.Equals(x.Key, diagnosticInfo.DiagTestKey, StringComparison.OrdinalIgnoreCase));

                                        // This comparison is case-sensitive against the literal.
                                        // Because the list was already filtered by SubTests,
                                        // subTestInfo is non-null for a test that reaches this
                                        // point.
                                        if (diagnosticInfo.DiagTestKey.Equals("idiag.camera.test.ircapturetest"))
                                        {
                                            foreach (SubTestParameter subTestParameter in subTestInfo.Parameters)
                                            {
                                                configParameters.Add(new SubTestParam { Name = subTestParameter.Name, Value = subTestParameter.Value });
                                            }
                                        }
                                    }
                                }
                                // The item id goes through GetItemIdMappedValue, so an unmapped id
                                // throws here before the test starts.
                                await _uiEngineInterfaceProxy.InvokeUI(IdmName, (UInt16)diagnosticInfo.SubTestId, GetItemIdMappedValue(itemId), configParameters, cancellationToken);
                                _log.Debug($"{nameof(CameraDiagnostic)}:{progressData.TestName},{progressData.TestKey} REKey : {progressData.REKey}");

                                //periodically check if the IDM test has completed and update the progress status. GetTestStatus will return a non empty string once the IDM is finished with the execution of the test
                                while (true)
                                {
                                    // The loop exits only when GetTestStatus returns a non-empty
                                    // string; cancellation does not end it.
                                    await Task.Delay(TimeSpan.FromSeconds(1));
                                    statusCode = await _uiEngineInterfaceProxy.GetTestStatus();

                                    if (statusCode != string.Empty)
                                    {
                                        progressData.Result = GetMappedResultType(statusCode);
                                        progressData.ResultKey = BaseDiagnostic.GetMappedResultKey(progressData.Result);
                                        progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                        progressData.Progress = 100;
                                        // With 6 tests, 100 / 6 is 16 in integer division, so test
                                        // 3 gives 48. The /totalDeviceCount below then splits this
                                        // between devices: with 2 devices, test 3 of device 1
                                        // gives 0 + 24. Device 1 ends at 48, and device 2's last
                                        // test gives 48 + 48 = 96.
                                        int? OverallProgress = currentCompletedTests * (100 / totalTests);
                                        progressData.OverallProgress = lastOverallProgressReported + OverallProgress / totalDeviceCount;
                                        break;
                                    }
                                }
                            }

                            // Completion is tied to the position of the test: the test whose
                            // position equals totalTests, also when SubTests narrows the list.
                            if (currentCompletedTests == totalTests
                                && (deviceIndex < totalDeviceCount || progressData.OverallProgress == 100))
                            {
                                progressData.IsDiagnosticCompleted = true;
                            }

                            // statusCode is the status of this test, or ERROR for a skipped one.
                            testResults.Add(statusCode);
                            // A null list of error codes is treated as empty.
                            failureCodes.AddRange(await _uiEngineInterfaceProxy.GetTestErrorCodes() ?? new List<string>());
                            progress?.Report(progressData.Clone());

                            _log.Debug($"{nameof(CameraDiagnostic)}: Current execution of {nameof(RunCameraTestAsync)}: {progressData.OverallProgress}% done");
                            // Also set for tests skipped after cancellation, since they still pass
                            // through the loop.
                            cameraDiagnosticExecuted = true;
                        }
                        //For multiple device use case.
                        lastOverallProgressReported = progressData.OverallProgress;
                    }
                    //Factor in overall execution status for returning success
                    if (cameraDiagnosticExecuted && testResults.Count != 0)
                        (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(testResults);
                    else if (totalTests == 0)
                        (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(testResults);
                    else
                    {
                        progressData.Result = ResultType.ABORTED;
                        progressData.ResultKey = BaseDiagnostic.GetMappedResultKey(ResultType.ABORTED);
                        // Credits this device's full share of the run. For example, device 1 of 2
                        // gives 50.
                        lastOverallProgressReported = (int?)(deviceIndex * 1.0 / totalDeviceCount * 100);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                        (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(
                        [
                            progressData.ResultKey
                        ]);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above ends this device with GENERIC_ERROR, for
                    // example an unmapped item id or duplicate subtest keys. The flag tells the
                    // finally block to send an error report.
                    progressData.Result = ResultType.GENERIC_ERROR;
                    progressData.ResultKey = BaseDiagnostic.GetMappedResultKey(progressData.Result);
                    lastOverallProgressReported = (int?)(deviceIndex * 1.0 / totalDeviceCount * 100);
                    hasExceptionOccured = true;

                    (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(
                        [
                            progressData.ResultKey
                        ]);

                    _log.Error(ErrorMessage).Debug($"The Camera diagnostic failed: {ex}");
                }
                finally
                {
                    // When the last device ends without an exception, progress is forced to 100
                    // and completion is reported. This covers integer shortfalls such as the 96
                    // traced above.
                    if (deviceIndex == totalDeviceCount && !(progressData.OverallProgress == 100) && !hasExceptionOccured)
                    {
                        progressData.IsDiagnosticCompleted = true;
                        progressData.OverallProgress = 100;
                        progress?.Report(progressData.Clone());
                    }
                    // If an exception occurs, The last successful overall progress is reported in order to send the progress to DTP before exception is handled
                    if (hasExceptionOccured)
                    {
                        // Reports the share the catch set, so the receiver gets a final progress
                        // figure together with the error.
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.GENERIC_ERROR;
                        progressData.ResultKey = BaseDiagnostic.GetMappedResultKey(progressData.Result);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                    }
                    // Cleared so the next device's run starts without the error state.
                    hasExceptionOccured = false;
                    _log.Info($"{nameof(CameraDiagnostic)}: Completed execution of {nameof(RunCameraTestAsync)}: {progressData.OverallProgress}% done with result {progressData.ResultKey}");
                }
                return result;
            }, cancellationToken);

            // The awaited lambda returns the same result object that the branches above filled in.
            return await resultTask;
        }
    }
}
