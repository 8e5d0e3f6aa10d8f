/*
 * Defines explicitly numbered enumerations used in data contracts for card slots, card types, LC
 * flow regimes, injection workflows, models, states and optimization progress.
 */
namespace TNGVIExtDataContracts
{
    public enum GHCardLocation
    {
        /// <summary>
        /// There are only two card slots, so dictionaries keyed by location hold at most two
        /// entries.
        /// </summary>
        Left = 0,
        Right = 1
    }

    public enum GHCardType
    {
        Analytical = 0,
        Infusion = 1,
        Diagnostics = 2
    }

    public enum GHLCFlowRegime
    {
        Nano = 0,
        NanoCap = 1,
        Cap = 2,
        Micro = 3,
        Other = 4
    }

    public enum GHLCInjectionWorkflow
    {
        DirectInjection = 0,
        PreconcentrationAmbient = 1,
        PreconcentrationHeated = 2,
        Online2D = 3,
        Other = 4
    }

    public enum GHLCModel
    {
        RSLCNano = 0,
        GatesheadLC = 1,
        Other = 2
    }

    public enum GHLCState
    {
        Unknown = 0,
        Idle = 1,
        Equilibrating = 2,
        Separating = 3,
        Error = 4
    }

    public enum GHLCType
    {
        Basic = 0,
        Tandem = 1,
        Other = 2
    }

    public enum GHModuleType
    {
        MS = 0,
        LC = 1,
        Other = 2
    }

    /// <summary>
    /// Members run from 0 to 10 in steps of one, with Idle as the default value 0.
    /// </summary>
    public enum OptimizationState
    {
        Idle = 0,
        Stabilizing = 1,
        Stabilized = 2,
        WaitingForLCToStabilize = 3,
        WaitingForSprayToStabilize = 4,
        Optimizing = 5,
        Optimized = 6,
        Cancelling = 7,
        Cancelled = 8,
        Error = 9,
        Timeout = 10
    }
}
