// Stand-in for the Windows device-enumeration API (Windows.Devices.Enumeration): lists the
// video-capture endpoints of the simulated machine (Machine.cs).
using Stubs;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass { VideoCapture }

    public enum Panel { Unknown, Front, Back, Top, Bottom, Left, Right }

    public record EnclosureLocation(Panel Panel);

    public class DeviceInformationCollection(IEnumerable<DeviceInformation> devices) : List<DeviceInformation>(devices);

    public class DeviceInformation
    {
        public string Name { get; init; }
        public IReadOnlyDictionary<string, object> Properties { get; init; }
        public EnclosureLocation EnclosureLocation { get; init; }

        /// <summary>
        /// The class argument is ignored, so every call lists the simulated video-capture
        /// endpoints, whereas the real API returns devices of the class it is given.
        /// </summary>
        public static Task<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass)
        {
            return Task.FromResult(new DeviceInformationCollection(Machine.Current.VideoCaptures.Select(endpoint => new DeviceInformation
            {
                Name = endpoint.Name,
                Properties = new Dictionary<string, object> { ["System.Devices.DeviceInstanceId"] = endpoint.InstanceId },
                EnclosureLocation = endpoint.Panel is Panel panel ? new EnclosureLocation(panel) : null
            })));
        }
    }
}
