// The simulated machine behind every stand-in: its PnP devices, video-capture endpoints, USB ports,
// Hello face setting and the outcome of each camera test, loaded from a JSON file or set by a test.
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Windows.Devices.Enumeration;

namespace Stubs
{
    public record VideoCaptureEndpoint(string InstanceId, string Name, Panel? Panel);

    /// <summary>
    /// The status (a ResultType name) and error codes that camera test Test ends with, on every device
    /// or only on those whose id contains Device.
    /// </summary>
    public record TestOutcome(int Test, string Device, string Status, List<string> ErrorCodes);

    public record Machine
    {
        static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

        public static Machine Current { get; set; } = new();

        public List<DeviceEnumeration.DeviceInformation> PnpDevices { get; init; } = [];
        public List<VideoCaptureEndpoint> VideoCaptures { get; init; } = [];
        public List<USBController> UsbControllers { get; init; } = [];
        public bool HelloFace { get; init; }
        public List<TestOutcome> Outcomes { get; init; } = [];

        public static Machine Load(string path)
        {
            return JsonSerializer.Deserialize<Machine>(File.ReadAllText(path), Options);
        }
    }
}
