// Stand-in for the agent SDK's Windows device helpers: PnP devices by class (SetupAPI) and the USB
// host controllers' root-hub ports. Both answer from the simulated machine (Machine.cs).
using Stubs;

namespace Torritix.GalveVex.Common.Utilities.WindowsPlatform
{
    public static class WindowsNativeConstants
    {
        public static readonly Guid GUID_DEVCLASS_CAMERA = new("ca3e7ab9-b4c3-4ae6-8251-579ef933890f");
        public static readonly Guid GUID_DEVCLASS_BIOMETRIC = new("53d29ef7-377c-4d14-864b-eb3a85769359");
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers
{
    public static class DeviceEnumeration
    {
        public record DeviceInformation
        {
            public Guid ClassGuid { get; init; }
            public string DeviceId { get; init; }
            public string Name { get; set; }
            public string FriendlyName { get; init; }
            public string Description { get; init; }
            public string PnPClass { get; init; }
            public string[] HardwareIds { get; init; }
            public string Manufacturer { get; init; }
            public string DriverVersion { get; init; }
            public string DriverProvider { get; init; }
            public DateTime DriverDate { get; init; }
            public string InfFile { get; init; }
            public int ProblemCode { get; init; }
        }

        /// <summary>
        /// Adds a copy of each device of the class, so that a caller may change what it is given.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devices)
        {
            devices.AddRange(Machine.Current.PnpDevices.Where(device => device.ClassGuid == Guid.Parse(classGuid)).Select(device => device with { }));
        }
    }

    public static class USBEnumerationHelper
    {
        public static List<USBController> GetHostControllers()
        {
            return Machine.Current.UsbControllers;
        }
    }

    public class USBController
    {
        public List<USBPort> Ports { get; init; } = [];

        public USBHub GetRootHub()
        {
            return new USBHub(Ports);
        }
    }

    public record USBHub(List<USBPort> Ports)
    {
        public List<USBPort> GetPorts()
        {
            return Ports;
        }
    }

    public class USBPort
    {
        public int PortNumber { get; init; }
        public string Speed { get; init; }
        public bool IsHub { get; init; }
        public string DeviceId { get; init; }

        public USBDevice GetDevice()
        {
            return DeviceId == null ? null : new USBDevice(DeviceId, PortNumber);
        }
    }

    public record USBDevice(string DevInstanceID, int PortNumber);
}
