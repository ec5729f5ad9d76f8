// Stand-in for the UI engine that runs the camera tests (UIEngine). It records each test it is asked
// to run and ends it with the simulated machine's outcome (Machine.cs) for that test and device, PASS
// when the machine names none.
using DiagWrapper;
using Stubs;

namespace UIEngine
{
    public interface uiEngineServerInterfaces
    {
        Task InvokeUI(string idmName, ushort testId, string device, List<SubTestParam> parameters, CancellationToken cancellationToken);
        Task<string> GetTestStatus();
        Task<List<string>> GetTestErrorCodes();
    }

    public record Invocation(ushort TestId, string Device, List<SubTestParam> Parameters);

    public class SimulatedUiEngine : uiEngineServerInterfaces
    {
        TestOutcome _outcome;

        public List<Invocation> Invocations { get; } = [];

        public Task InvokeUI(string idmName, ushort testId, string device, List<SubTestParam> parameters, CancellationToken cancellationToken)
        {
            Invocations.Add(new Invocation(testId, device, parameters));
            _outcome = Machine.Current.Outcomes
                .Where(outcome => outcome.Test == testId && (outcome.Device == null || device.Contains(outcome.Device, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(outcome => outcome.Device == null)
                .FirstOrDefault() ?? new TestOutcome(testId, null, "PASS", []);
            return Task.CompletedTask;
        }

        public Task<string> GetTestStatus()
        {
            return Task.FromResult(_outcome?.Status ?? string.Empty);
        }

        public Task<List<string>> GetTestErrorCodes()
        {
            return Task.FromResult(_outcome?.ErrorCodes);
        }
    }
}
