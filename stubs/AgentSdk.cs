// Stand-in for the diagnostics agent's framework and SDK: the plug-in attributes and base class, the
// result, progress, argument and telemetry types, and logging. Device lookups go through
// DeviceEnumeration (DeviceEnumeration.cs), which answers from the simulated machine.
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;
using Torritix.GalveVex.InboxTelemetryPluginloader.Logger;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Metadata;
using Torritix.GalveVex.TelemetryData;
using UIEngine;

namespace Torritix.Client.Framework.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; }
        public string Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
    }
}

namespace Torritix.Common.DiagWrapper.Helper
{
    public enum DiagConsumerEnum { SUPPORT, HEALTH }
}

namespace Torritix.GalveVex.Common
{
    /// <summary>
    /// Ordered from best to worst, so that the worst of several results is the greatest.
    /// </summary>
    public enum ResultType { PASS, RUNNING, UNKNOWN, NOT_SUPPORTED, ABORTED, NO_DEVICE, DRIVER_ERROR, ERROR, GENERIC_ERROR, FAIL }

    public enum CommodityType { NotSet }

    public record CommodityDataCommonFormat(DatatypeMetadata Metadata, object Data, string ItemId, bool IsTestable, CommodityType CommodityType)
    {
        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object data, string itemId, bool isTestable, CommodityType commodityType)
        {
            return new CommodityDataCommonFormat(metadata, data, itemId, isTestable, commodityType);
        }
    }

    public record DiagnosticsDatatypeItem<T>(T Data, string ItemId, DateTimeOffset Timestamp);

    public class ProgressUpdate
    {
        public string DeviceId { get; set; }
        public string TestName { get; set; }
        public string TestKey { get; set; }
        public string StatusCode { get; set; }
        public string REKey { get; set; }
        public ResultType Result { get; set; }
        public string ResultKey { get; set; }
        public string ErrorCodeDescription { get; set; }
        public int Progress { get; set; }
        public int? OverallProgress { get; set; }
        public bool IsDiagnosticCompleted { get; set; }
        public Timestamp StartTime { get; set; }
        public Duration Duration { get; set; }

        public ProgressUpdate Clone()
        {
            return (ProgressUpdate)MemberwiseClone();
        }
    }
}

namespace Torritix.GalveVex.Common.Utilities
{
    public record DeviceStatus(string instanceId, bool Found, bool ErrorFound);
}

namespace Torritix.GalveVex.Diagnostics.Common
{
    /// <summary>
    /// A result key and an IDM status code are both the name of a ResultType.
    /// </summary>
    public class BaseDiagnostic
    {
        public static string GetMappedResultKey(ResultType result)
        {
            return result.ToString();
        }

        public static ResultType GetMappedResultType(string statusCode)
        {
            return System.Enum.TryParse(statusCode, out ResultType result) ? result : ResultType.UNKNOWN;
        }

        /// <summary>
        /// Passes when every entry is PASS; otherwise the worst entry gives the result key.
        /// </summary>
        public static (string, bool) EvaluateOverallResult(List<string> results)
        {
            var types = results.Select(GetMappedResultType).ToList();
            var passed = types.All(type => type == ResultType.PASS);
            return (GetMappedResultKey(passed ? ResultType.PASS : types.Max()), passed);
        }
    }
}

namespace Torritix.GalveVex.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnosticPlugin : BaseDiagnostic
    {
        protected IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new StandardErrorLog(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// One status per item id: found when a PnP device of the class has an instance id that the
        /// item id contains, in error when that device has a problem code.
        /// </summary>
        protected List<DeviceStatus> GetDeviceStatus(Guid datatype, List<string> itemIds, IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, Guid classGuid, bool reportProgress)
        {
            var devices = new List<DeviceEnumeration.DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(classGuid.ToString(), devices);
            return itemIds.Select(itemId =>
            {
                var device = devices.FirstOrDefault(d => itemId.Contains(d.DeviceId, StringComparison.OrdinalIgnoreCase));
                return new DeviceStatus(itemId, device != null, device?.ProblemCode > 0);
            }).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress)
        {
            Report(progress, new ProgressUpdate { TestName = testName, TestKey = testKey, DeviceId = itemId, OverallProgress = overallProgress, IsDiagnosticCompleted = true }, ResultType.NO_DEVICE);
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string itemId)
        {
            Report(progress, new ProgressUpdate { TestName = testName, TestKey = testKey, DeviceId = itemId, OverallProgress = overallProgress, IsDiagnosticCompleted = true }, ResultType.DRIVER_ERROR);
        }

        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string statusKey)
        {
            Report(progress, new ProgressUpdate { TestName = testName, TestKey = testKey, StatusCode = statusKey }, ResultType.NOT_SUPPORTED);
        }

        static void Report(IProgress<ProgressUpdate> progress, ProgressUpdate update, ResultType result)
        {
            update.Result = result;
            update.ResultKey = GetMappedResultKey(result);
            progress?.Report(update);
        }
    }
}

namespace Torritix.GalveVex.Sdk.Metadata
{
    public record DatatypeMetadata(string Name, Guid DatatypeId);
}

namespace Torritix.GalveVex.Common.Utilities.Extensions
{
    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata)
        {
            return metadata.DatatypeId;
        }
    }
}

namespace Torritix.GalveVex.Metadata
{
    public static class CameraDiagnosticInfo
    {
        public static readonly Guid Guid = new("6f0c1d52-8a3e-4b7c-9d21-5e4f3a2b1c07");
    }
}

namespace Torritix.GalveVex.DiagnosticResults
{
    public enum CameraDiagnosticType { Functional }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; }
    }

    public class CameraDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new(nameof(CameraDiagnosticResult), new Guid("0b8e4f6a-2c1d-4e3f-a5b6-7c8d9e0f1a2b"));
        public CameraDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; }
    }
}

namespace Torritix.GalveVex.Plugins.Interface
{
    public class SubTestParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SubTestInfo
    {
        public string Key { get; set; }
        public List<SubTestParameter> Parameters { get; set; } = [];
    }

    public class CameraDiagnosticArguments
    {
        public DiagConsumerEnum DiagConsumer { get; set; }
        public CameraDiagnosticType DiagnosticType { get; set; }
        public List<SubTestInfo> SubTests { get; set; }
        public uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        public CameraDiagnosticType GetDiagnosticType()
        {
            return DiagnosticType;
        }
    }
}

namespace Torritix.GalveVex.TelemetryData
{
    public enum USBVersion { USBNotSet, USBv1, USBv2, USBv3 }

    public record CameraDeviceInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public string HardwareID { get; set; }
        public string DeviceLocator { get; set; }
        public string DeviceInstanceId { get; set; }
        public string Manufacturer { get; set; }
        public string VendorID { get; set; }
        public string Revision { get; set; }
        public string DriverVersion { get; set; }
        public string DriverProvider { get; set; }
        public Timestamp DriverDate { get; set; }
        public string InfName { get; set; }
        public int ParentPort { get; set; }
        public USBVersion USBVersion { get; set; }
        public int MaxPowerConsumptionInmA { get; set; }
        public RepeatedField<string> Capability { get; } = [];
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Trace(string message);
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Info(string message);
        IDtpLog Error(string message);
    }
}

namespace Torritix.GalveVex.InboxTelemetryPluginloader.Logger
{
    public class StandardErrorLog(string logId) : IDtpLog
    {
        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Verbose(string message) => Write("VERBOSE", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message} {exception}");
        public IDtpLog Info(string message) => Write("INFO", message);
        public IDtpLog Error(string message) => Write("ERROR", message);

        IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{logId}] {level} {message}");
            return this;
        }
    }
}

namespace Torritix.GalveVex.Common.PluginInterfaces
{
    public interface ICameraDiagWrapperHelper
    {
        bool IsHelloFaceEnabled();
        void SetCancelFlag(bool flag);
    }
}

namespace Torritix.GalveVex.Common.Utilities.Helpers
{
    /// <summary>
    /// A diag wrapper helper with no results and nothing to cancel; helpers override what they wrap.
    /// </summary>
    public class EmptyDiagWrapperHelper
    {
        public virtual string GetResultsString()
        {
            return string.Empty;
        }

        public virtual void SetCancelFlag(bool flag)
        {
        }
    }
}
