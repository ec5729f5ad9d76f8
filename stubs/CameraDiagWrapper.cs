// Stand-in for the native camera test wrapper (CameraDiag) and the diag wrapper's shared types
// (DiagWrapper). The camera tests themselves run in the UI engine stand-in (UIEngine.cs); this
// wrapper answers the Hello face check from the simulated machine (Machine.cs).
using Stubs;

namespace CameraDiag
{
    public class CameraDiagWrapper
    {
        // No native test runs here: there are no results to hand back and nothing for the flag to stop.
        public string TestResults => string.Empty;

        public bool IsHelloFaceEnabled()
        {
            return Machine.Current.HelloFace;
        }

        public void SetCancelFlag(bool flag)
        {
        }
    }
}

namespace DiagWrapper
{
    public delegate void RunTestCallback(CallbackData data);

    public class CallbackData
    {
        public int PercentageComplete { get; init; }
    }

    public record DIAGNOSTIC_INFO(string DiagTestName, string DiagId, int SubTestId, string REKey, bool IsDefault, string DiagTestKey);

    public record SubTestParam
    {
        public string Name { get; init; }
        public string Value { get; init; }
    }
}
