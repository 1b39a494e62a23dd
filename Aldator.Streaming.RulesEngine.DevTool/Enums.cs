/*
 * Declares enumerations for message kinds and simulation status in the dev tool namespace, and
 * instance type and dev/test mode in its helpers namespace.
 */
namespace Aldator.Streaming.RulesEngine.DevTool
{
    public enum MessageType
    {
        SendToSource,
        SendToTwin,
        LogMessage
    }

    public enum SimulationStatus
    {
        NotStarted,
        ContinuousModeRunning,
        ContinuousModePaused,
        StepMode,
        SimulationOver
    }
}

namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{
    public enum InstanceType
    {
        Test, Simulation
    }

    public enum DevTestMode
    {
        Dev,
        Test,
        Simulation
    }
}
