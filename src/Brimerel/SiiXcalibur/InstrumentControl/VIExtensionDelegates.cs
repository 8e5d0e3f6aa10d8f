/*
 * Holds a set of replaceable callbacks, one for each extension operation, which callers assign to
 * supply instrument data and receive card events. Func fields return query results such as device
 * info, symbol values or card states. Action fields deliver notifications such as card insertion,
 * ejection or temperature. Any field left unset is null, so invoking it throws a
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using BrimerelFisher.Agent.VIExtDataContract;
using TNGVIExtDataContracts;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    internal class VIExtensionDelegates
    {
        public Func<List<DeviceInfo>> GetDeviceInfo;

        public Func<IList<Symbol>, IList<Symbol>> GetInstrumentSystemValues;

        /// <summary>
        /// SetSymbolValue returns a sequence of strings rather than a success flag.
        /// </summary>
        public Func<string, string, string, bool, IEnumerable<string>> SetSymbolValue;

        public Func<GetSymbolsDefinitionResponse> GetInstrumentSystemDefinitions;

        public Func<bool> GetSampleOverlapState;

        public Func<GHModules> GetGssModuleInfo;

        public Func<string, double> GetAcquistionTime;

        public Func<string> GetCardLocation;

        public Func<GHCardLocation, double, GHLCReadyForCardEjectResponse> GetReadyForCardEject;

        public Func<GHCardLocation, bool, GHLCStabilizedResponse> GetStabilizeResponse;

        public Func<GHCardLocation, bool, GHLCOptimizationState> GetOptimizationState;

        public Func<GHCardFailure, GHLCStateAtCardFailure> GetCardFailure;

        public Func<GHLCStabilizeRequest, string> ExecuteStabilization;

        public Func<IList<FlowGradient>> GetGradientPoints;

        public Func<string, string> ValidateEquilibrationMethod;

        public Func<string, string> SmartStartup;

        public Func<string> StopSmartStartup;

        /// <summary>
        /// Delivers inserted-card info keyed by location, so there is at most one entry for each of
        /// the Left and Right slots.
        /// </summary>
        public Action<IDictionary<GHCardLocation, GHCardInserted>> SetCardInfo;

        public Action<GHCardState> SetCardState;

        public Action<GHCardInserted> SetCardInserted;

        public Action<GHCardMethodsDownloaded> SetCardMethodsDownloaded;

        public Action<GHCardEjected> SetCardEjected;

        public Action<GHCurrentCardSetTemperature> SetCurrentCardTemperature;
        
        public Action<GHCardPositionOptimized> SetCardPositionOptimized;

        public Action<int> PeriodicUpdates;

        public Action<string> DoProtocolCommand;
    }
}
