namespace Brimerel.SiiXcalibur.Common
{
    /// <summary>
    /// How the data system host has the LC configured for injections.
    /// </summary>
    public enum XcaliburDeviceType
    {
        /// <summary>The LC's own autosampler injects; the driver starts the injection itself.</summary>
        InternalAutosampler = 0,

        /// <summary>An external injector injects and signals the start by contact closure.</summary>
        ExternalAutosampler = 1
    }
}
