/*
 * Gathers camera devices from the PnP lists of two driver classes, adds names and panel locations
 * from Windows video-capture enumeration plus USB port data, and turns them into common-format
 * records. CollectData calls GetAllCameraData, which runs GetCameraDataExByDriverClassGuid once
 * per class GUID; that method matches each PnP device against GetValidCameraDevicesInfo, asks
 * GetCameraUSBData for port details and lets CreateCameraDataEx build each record. When several
 * video-capture entries match one PnP device, one record per entry is made. GetCameraDeviceIds
 * separately maps the same video-capture entries to indexed ids. Errors in enumeration, USB lookup
 * and record creation are logged and become empty lists, default USB values or skipped devices.
 */
using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Metadata;
using Torritix.GalveVex.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using static Torritix.GalveVex.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using static Torritix.GalveVex.Sdk.Common.Utilities.Helpers.USBEnumerationHelper;

namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// Carries one collected camera: its device info, the item id it is reported under and a
    /// testable flag, all three handed to the common-format builder by CollectData.
    /// </summary>
    public class CameraDataEx
    {
        public bool IsTestable { get; init; }
        public string ItemId { get; set; }
        public CameraDeviceInfo Info { get; set; }
    }

    /// <summary>
    /// Contract that CameraRetriever implements: common-format records for the found cameras, and
    /// the indexed id map built from video-capture entries.
    /// </summary>
    public interface ICameraRetriever
    {
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        Dictionary<string, string> GetCameraDeviceIds();
    }

    public class CameraRetriever : ICameraRetriever
    {
        private readonly IDtpLog _log;

        /// <summary>
        /// PNP class GUIDs.
        /// </summary>
        private readonly Guid CameraGuid = new Guid("{ca3e7ab9-b4c3-4ae6-8251-579ef933890f}");
        /// <summary>
        /// Devices of this class are collected after those of the camera class; CreateCameraDataEx
        /// still builds the locator from the camera class GUID for both.
        /// </summary>
        private readonly Guid ImageGuid = new Guid("{6bdd1fc6-810f-11d0-bec7-08002be2092f}");

        public CameraRetriever(IDtpLog log)
        {
            _log = log;
        }

        /// <summary>
        /// Cancellation is checked once, before any enumeration; the resulting
        /// OperationCanceledException lands in the catch below like any other error, so the caller
        /// gets an empty list instead of an exception.
        /// </summary>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cameras = GetAllCameraData();
                if (cameras == null || cameras.Count == 0) return new List<CommodityDataCommonFormat>();

                var data = new List<CommodityDataCommonFormat>(cameras.Count);
                foreach (var cameraEx in cameras)
                {
                    // A fresh CameraDiagnosticResult supplies the metadata for each record, and
                    // the commodity type is left as NotSet.
                    var comData = CommodityDataCommonFormat.GetCommonType(new CameraDiagnosticResult().Metadata, cameraEx.Info, cameraEx.ItemId, cameraEx.IsTestable, CommodityType.NotSet);
                    data.Add(comData);
                }

                return data;
            }
            catch (Exception ex)
            {
                _log.Error(CameraDiagnostic.CollectErrorMessage);
                _log.Debug(ex, nameof(CollectData));
            }
            return new List<CommodityDataCommonFormat>();
        }

        public List<CameraDataEx> GetAllCameraData()
        {
            // Camera-class devices come first, then image-class devices; nothing removes a device
            // that appears under both classes.
            return GetCameraDataExByDriverClassGuid(CameraGuid).Concat(GetCameraDataExByDriverClassGuid(ImageGuid)).ToList();
        }

        /// <summary>
        /// Builds records for each PnP device of one class whose PnPClass is set, enumerating
        /// video-capture entries once per call and the USB tree once per device.
        /// </summary>
        public List<CameraDataEx> GetCameraDataExByDriverClassGuid(Guid guid)
        {
            var devicesInformation = new List<DeviceInformation>();
            var dataList = new List<CameraDataEx>();
            GetAllDevInfoForClassGuid(guid.ToString(), devicesInformation);
            _log.Trace($"PNP drivers under class Id {guid}: {devicesInformation.Count} device(s): {string.Join(", ", devicesInformation.Select(drv => "'" + drv.FriendlyName + "'"))}");

            if (devicesInformation?.Count is null or 0)
            {
                return dataList;
            }

            // Get more data
            var validDevices = GetValidCameraDevicesInfo();
            foreach (var driverObj in devicesInformation)
            {
                // Get USB port and USB Adapter power info. Applies only for USB devices
                if (!string.IsNullOrEmpty(driverObj.PnPClass))
                {
                    var deviceId = driverObj.DeviceId;
                    // Keeps the id through the four characters after "PID_":
                    // "USB\VID_046D&PID_085B&MI_00\7&1" has "PID_" at index 13, so 21 characters
                    // remain, "USB\VID_046D&PID_085B". Without "PID_", IndexOf gives -1 and only
                    // the first seven characters are kept.
                    var shortenedDeviceId = deviceId?.Substring(0, deviceId.IndexOf("PID_") + 8);

                    var cameraUsbData = GetCameraUSBData(shortenedDeviceId);

                    // Case-insensitive containment, so any video-capture entry whose instance id
                    // embeds the full PnP id counts as a match.
                    var potenialTargets = validDevices.FindAll(dev => dev.DeviceInstanceId.Contains(deviceId, StringComparison.InvariantCultureIgnoreCase));

                    // Zero or one match falls to the else branch, which keys the single record by
                    // the PnP device id alone.
                    if (potenialTargets.Count >= 2)
                    {
                        // More than one camera matches this PNP device ==> add one entry per camera
                        _log.Trace($"more than 2 devices match to PNP device Id '{deviceId}'");

                        foreach (var target in potenialTargets)
                        {
                            // The shared PnP object is renamed before each record is built, so
                            // each record copies its own entry's name; the last name stays on
                            // driverObj afterwards.
                            driverObj.Name = target.Name;
                            // make Id unique
                            string itemId = target.DeviceInstanceId + "_" + target.Location;
                            var camData = CreateCameraDataEx(driverObj, cameraUsbData, itemId);
                            // A null record means CreateCameraDataEx already logged its exception;
                            // only this entry is skipped and the loop goes on.
                            if (camData == null)
                            {
                                _log.Error(CameraDiagnostic.ErrorMessage);
                                _log.Debug("GetAllCameraData: failed to get this product " + driverObj.PnPClass + ", skip to next.");
                                continue;
                            }
                            dataList.Add(camData);
                        }
                    }
                    else
                    {
                        CameraDataEx camData = CreateCameraDataEx(driverObj, cameraUsbData, driverObj.DeviceId);
                        if (camData == null)
                        {
                            _log.Error(CameraDiagnostic.ErrorMessage);
                            _log.Debug("GetAllCameraData: failed to get this product " + driverObj.PnPClass + ", skip to next.");
                            continue;
                        }
                        dataList.Add(camData);
                    }

                }
            }

            return dataList; // Return the list
        }

        /// <summary>
        /// One video-capture entry: instance id (empty when the property is missing), enclosure
        /// panel name (null without enclosure data) and display name.
        /// </summary>
        record CameraInfo(string DeviceInstanceId, string Location, string Name);

        /// <summary>
        /// Get data from Windows.Devices.Enumeration
        /// </summary>
        /// <returns></returns>
        [SupportedOSPlatform("windows10.0.17763.0")]
        private List<CameraInfo> GetValidCameraDevicesInfo()
        {
            Windows.Devices.Enumeration.DeviceInformationCollection devices = null;

            // GetAwaiter().GetResult() blocks the calling thread until the WinRT enumeration
            // finishes; any failure there yields an empty list, so callers find no matches.
            try
            {
                // --- Get Devices Via Device Enumeration ---
                devices = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _log.Error(CameraDiagnostic.ErrorMessage);
                _log.Debug(ex, $"{nameof(GetValidCameraDevicesInfo)}: failures on Windows.Devices.Enumeration");
                return [];
            }

            return devices?.Select(dev =>
            {
                // Without the System.Devices.DeviceInstanceId property the id is empty, so the
                // entry cannot contain any non-empty PnP device id.
                var DeviceInstanceId = dev.Properties.TryGetValue("System.Devices.DeviceInstanceId", out var instanceIdValue) ? instanceIdValue.ToString() : string.Empty;
                // Panel is the enclosure side as its enum name, such as Front or Back.
                var Location = dev.EnclosureLocation?.Panel.ToString().Trim();
                return new CameraInfo(DeviceInstanceId, Location, dev.Name);
            }).ToList();
        }

        /// <summary>
        /// Maps "Webcam_" plus instance id to "instanceId:index"; when an id repeats, both entries
        /// are renamed with their location suffix, unless both share one location.
        /// </summary>
        public Dictionary<string, string> GetCameraDeviceIds()
        {
            Dictionary<string, string> deviceIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> locationIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string curentLocation = string.Empty;
            try
            {
                var validDevices = GetValidCameraDevicesInfo();
                for (var i = 0; i < validDevices.Count; i++)
                {
                    var dev = validDevices[i];
                    curentLocation = dev.Location;

                    // Example with two entries of instance id A, Front at index 0 and Back at
                    // index 1: index 0 stores Webcam_A → A:0 and remembers Front:0; index 1 adds
                    // Webcam_A_Back → A_Back:1, then replaces Webcam_A with Webcam_A_Front →
                    // A_Front:0.
                    var defaultIndex = "Webcam_" + dev.DeviceInstanceId;
                    var indexValue = $"{dev.DeviceInstanceId}:{i}";

                    // locationIds records each unsuffixed key's first location and index; it is
                    // only used for this lookup and never returned.
                    if (!locationIds.ContainsKey(defaultIndex))
                    {
                        deviceIds.Add(defaultIndex, indexValue);
                        locationIds.Add(defaultIndex, $"{curentLocation}:{i}");
                    }
                    else
                    {
                        var locationedIndex = defaultIndex + "_" + curentLocation;
                        var locationedValue = $"{dev.DeviceInstanceId}_{curentLocation}:{i}";
                        // If this suffixed key already exists, as with a third entry at the same
                        // location, Add throws and the catch ends the loop, returning the entries
                        // gathered so far.
                        deviceIds.Add(locationedIndex, locationedValue);

                        // Only the first occurrence's key is removed and re-added with its stored
                        // location, once, and only when that location differs from this one's;
                        // locationIds keeps the unsuffixed key, so a third duplicate re-enters
                        // this branch.
                        if (locationIds.TryGetValue(defaultIndex, out string oldLocation) && !deviceIds.ContainsKey(defaultIndex + "_" + oldLocation.Split(':')[0]))
                        {
                            deviceIds.Remove(defaultIndex);

                            string oldLocationedIndex = defaultIndex + "_" + oldLocation.Split(':')[0];
                            // The value reuses the current instance id with the first entry's
                            // stored location and index, giving A_Front:0 in the example above.
                            string oldLocationedValue = dev.DeviceInstanceId + "_" + oldLocation;

                            deviceIds.Add(oldLocationedIndex, oldLocationedValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("GetCameraDeviceIds returned exception:" + ex.ToString());
            }
            return deviceIds;
        }

        /// <summary>
        /// Returns port number, USB version and nominal mA for the first root-hub device whose
        /// instance id contains the substring, or (0, USBNotSet, 0) when none matches or the search
        /// throws.
        /// </summary>
        public Tuple<int, USBVersion, int> GetCameraUSBData(string deviceIdSubstring)
        {
            try
            {
                // Look for the camera among the devices on the root hub ports.
                // If found, derive its port number, USB version and power usage from the port speed.
                var mA = 0;
                var usbVersion = USBVersion.USBNotSet;
                var hostControllers = GetHostControllers();
                foreach (USBController hc in hostControllers)
                {
                    foreach (USBPort port in hc.GetRootHub().GetPorts())
                    {
                        // Only devices plugged directly into root-hub ports are checked; ports
                        // that are hubs are skipped, not descended into.
                        if (!port.IsHub && port.GetDevice() is USBDevice device)
                        {
                            if (device.DevInstanceID.Contains(deviceIdSubstring))
                            {
                                // Low or full speed gives USB 1 at 100 mA, super speed USB 3 at
                                // 900 mA, and any other speed string, high speed included, USB 2
                                // at 500 mA.
                                if (port.Speed == "UsbLowSpeed" || port.Speed == "UsbFullSpeed")
                                {
                                    usbVersion = USBVersion.USBv1;
                                    mA = 100;
                                }
                                else if (port.Speed == "UsbSuperSpeed")
                                {
                                    usbVersion = USBVersion.USBv3;
                                    mA = 900;
                                }
                                else
                                {
                                    usbVersion = USBVersion.USBv2;
                                    mA = 500;
                                }
                                return Tuple.Create(device.PortNumber, usbVersion, mA);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(CameraDiagnostic.CollectErrorMessage);
                _log.Debug(ex, $"Exception Occurred while getting USB Port Info.");
            }
            return Tuple.Create(0, USBVersion.USBNotSet, 0);
        }

        /// <summary>
        /// Any exception while building is logged and turned into null, which the caller skips.
        /// </summary>
        private CameraDataEx CreateCameraDataEx(DeviceInformation driverObj,
            Tuple<int, USBVersion, int> usbDeviceData,
            string deviceId)
        {
            try
            {
                // Split the string
                var ids = Array.Empty<string>();
                var vendorId = string.Empty;
                var revision = string.Empty;

                // Only the first hardware id is used; a null list gives an empty id, which leaves
                // vendor and revision empty as well.
                var hardwareID = driverObj.HardwareIds?[0] ?? string.Empty;

                // Construct the string in the required format
                var deviceLocator = $"{hardwareID}/{CameraGuid.ToString()}";

                // Extract vendorId and revision from hardwareID
                if (hardwareID.Contains("VID_"))
                {
                    // "USB\VID_046D&PID_085B&REV_0016" splits here into USB\, 046D, PID_085B,
                    // REV_0016, so index 1 is the vendor; the REV_ split below gives USB\VID_046D,
                    // PID_085B, 0016, so index 2 is the revision.
                    ids = hardwareID.Split(new string[] { "VID_", "&" }, StringSplitOptions.RemoveEmptyEntries);
                    vendorId = ids.Length > 1 ? ids[1] : string.Empty;
                }
                else if (hardwareID.Contains("VEN_"))
                {
                    // Ids that carry "VEN_" instead of "VID_" follow the same positional rule.
                    ids = hardwareID.Split(new string[] { "VEN_", "&" }, StringSplitOptions.RemoveEmptyEntries);
                    vendorId = ids.Length > 1 ? ids[1] : string.Empty;
                }

                if (hardwareID.Contains("REV_"))
                {
                    ids = hardwareID.Split(new string[] { "REV_", "&" }, StringSplitOptions.RemoveEmptyEntries);
                    // Taken by position, so the revision is found only when REV_ is the third
                    // segment.
                    revision = ids.Length > 2 ? ids[2] : string.Empty;
                }

                var camData = new CameraDataEx
                {
                    ItemId = "Webcam_" + deviceId,
                };
                // DriverDate is relabelled as UTC without shifting its value because Protobuf's
                // Timestamp.FromDateTime accepts only UTC DateTimes; DeviceLocator joins hardware
                // id and camera GUID, as in
                // "USB\VID_046D&PID_085B/ca3e7ab9-b4c3-4ae6-8251-579ef933890f".
                camData.Info = new CameraDeviceInfo()
                {
                    Name = driverObj.Name,
                    Description = "Camera",
                    HardwareID = hardwareID,
                    DeviceLocator = deviceLocator,
                    FriendlyName = driverObj.FriendlyName,
                    Manufacturer = driverObj.Manufacturer,
                    DriverVersion = driverObj.DriverVersion,
                    InfName = driverObj.InfFile,
                    DriverProvider = driverObj.DriverProvider,
                    VendorID = vendorId,
                    DeviceInstanceId = driverObj.DeviceId,
                    Revision = revision,
                    DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(driverObj.DriverDate, DateTimeKind.Utc)),
                    ParentPort = usbDeviceData.Item1,
                    USBVersion = usbDeviceData.Item2,
                    MaxPowerConsumptionInmA = usbDeviceData.Item3,
                };

                // Every camera record gets these same three capability tags.
                camData.Info.Capability.Add("Camera");
                camData.Info.Capability.Add("VideoCapture");
                camData.Info.Capability.Add("VideoCaptureBaseFilter");

                return camData;
            }
            catch (Exception ex)
            {
                _log.Error(CameraDiagnostic.CollectErrorMessage);
                _log.Debug(ex, "While creating CameraDataEx.");
                return null;
            }
        }
    }
}
