// Stand-in for the instrument service host's SDK: the SDK entry points (Brimerel.Chromeleon.Sdk.Common),
// the unit converter with real conversion factors, and the item factory that reads instrument methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using Brimerel.Chromeleon.Sdk.Interfaces.Data;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;

namespace Brimerel.Chromeleon.Sdk.Common
{
    /// <summary>
    /// Entry point of the SDK: its factories and unit converter.
    /// </summary>
    public static class CmSdk
    {
        private static readonly ItemFactory s_ItemFactory = new ItemFactory();
        private static readonly TypeFactory s_TypeFactory = new TypeFactory();

        /// <summary>The factory of SDK items (instrument methods).</summary>
        public static ItemFactory GetItemFactory()
        {
            return s_ItemFactory;
        }

        /// <summary>The factory of SDK types.</summary>
        public static TypeFactory GetTypeFactory()
        {
            return s_TypeFactory;
        }

        /// <summary>The unit converter.</summary>
        public static IUnitConverter GetUnitConverter()
        {
            return UnitConverter.Instance;
        }
    }

    /// <summary>
    /// Where the host's installation lives.
    /// </summary>
    public static class CmSdkScope
    {
        /// <summary>The folder of the host's programs: here, the folder of the SDK assembly.</summary>
        public static string GetChromeleonBinPath()
        {
            return Path.GetDirectoryName(typeof(CmSdkScope).Assembly.Location);
        }
    }

    /// <summary>
    /// Creates SDK types.
    /// </summary>
    public class TypeFactory
    {
        /// <summary>The unit converter.</summary>
        public IUnitConverter GetUnitConverter()
        {
            return UnitConverter.Instance;
        }
    }

    /// <summary>
    /// Creates SDK items; keeps the instrument methods it has read until they are disposed or flushed.
    /// </summary>
    public class ItemFactory
    {
        private readonly List<InstrumentMethod> m_OpenMethods = new List<InstrumentMethod>();

        /// <summary>Reads an instrument method from its XML (see <see cref="InstrumentMethod.Read"/>).</summary>
        public IInstrumentMethod ReadInstrumentMethodFrom(XmlReader reader)
        {
            var method = InstrumentMethod.Read(reader);
            lock (m_OpenMethods)
            {
                m_OpenMethods.Add(method);
            }
            method.Disposed += m =>
            {
                lock (m_OpenMethods)
                {
                    m_OpenMethods.Remove(m);
                }
            };
            return method;
        }

        /// <summary>Releases every method read and not yet disposed.</summary>
        public void Flush()
        {
            InstrumentMethod[] open;
            lock (m_OpenMethods)
            {
                open = m_OpenMethods.ToArray();
            }
            foreach (var method in open)
            {
                method.Dispose();
            }
        }
    }

    /// <summary>
    /// Unit converter: each unit belongs to one kind (flow, pressure, ...) and converts to the kind's
    /// base unit as base = value * factor + offset.
    /// </summary>
    internal class UnitConverter : IUnitConverter
    {
        public static readonly UnitConverter Instance = new UnitConverter();

        private class UnitInfo
        {
            public Unit Unit;
            public string Kind;
            public double Factor;
            public double Offset;
            public string[] Names;
        }

        private static readonly UnitInfo[] s_Units =
        {
            Define(Unit.AU, "absorbance", 1, 0, "AU"),
            Define(Unit.MilliAU, "absorbance", 1e-3, 0, "mAU"),
            Define(Unit.MicroAU, "absorbance", 1e-6, 0, "µAU"),
            Define(Unit.Percent, "fraction", 1, 0, "%"),
            Define(Unit.Minute, "time", 60, 0, "min"),
            Define(Unit.Second, "time", 1, 0, "s", "sec"),
            Define(Unit.MilliLiterPerMin, "flow", 1, 0, "ml/min"),
            Define(Unit.MicroLiterPerMin, "flow", 1e-3, 0, "µl/min"),
            Define(Unit.NanoLiterPerMin, "flow", 1e-6, 0, "nl/min"),
            Define(Unit.MilliLiter, "volume", 1, 0, "ml"),
            Define(Unit.MicroLiter, "volume", 1e-3, 0, "µl"),
            Define(Unit.NanoLiter, "volume", 1e-6, 0, "nl"),
            Define(Unit.Hertz, "frequency", 1, 0, "Hz"),
            Define(Unit.Cel, "temperature", 1, 0, "°C", "degC"),
            Define(Unit.Kelvin, "temperature", 1, -273.15, "K"),
            Define(Unit.Fahrenheit, "temperature", 5.0 / 9.0, -32.0 * 5.0 / 9.0, "°F", "degF"),
            Define(Unit.Meter, "length", 1, 0, "m"),
            Define(Unit.CM, "length", 1e-2, 0, "cm"),
            Define(Unit.MilliM, "length", 1e-3, 0, "mm"),
            Define(Unit.MicroM, "length", 1e-6, 0, "µm"),
            Define(Unit.NanoM, "length", 1e-9, 0, "nm"),
            Define(Unit.Bar, "pressure", 1, 0, "bar"),
            Define(Unit.Psi, "pressure", 0.0689475729, 0, "psi"),
            Define(Unit.MegaPascal, "pressure", 10, 0, "MPa"),
            Define(Unit.BarPerMin, "pressure rate", 1, 0, "bar/min"),
            Define(Unit.PsiPerMin, "pressure rate", 0.0689475729, 0, "psi/min"),
            Define(Unit.MegaPascalPerMin, "pressure rate", 10, 0, "MPa/min"),
        };

        private static UnitInfo Define(Unit unit, string kind, double factor, double offset, params string[] names)
        {
            return new UnitInfo { Unit = unit, Kind = kind, Factor = factor, Offset = offset, Names = names };
        }

        /// <summary>The text of a unit (its first name), empty for None.</summary>
        public static string GetText(Unit unit)
        {
            var info = Find(unit);
            return info == null ? string.Empty : info.Names[0];
        }

        public Unit GetUnit(string unitText)
        {
            var info = Find(unitText);
            return info == null ? Unit.None : info.Unit;
        }

        public bool TryConvert(string source, Unit destination, double value, out double converted)
        {
            return TryConvert(Find(source), Find(destination), value, out converted);
        }

        public bool TryConvert(Unit source, string destination, double value, out double converted)
        {
            return TryConvert(Find(source), Find(destination), value, out converted);
        }

        /// <summary>Converts between two unit texts; false for unknown units or units of different kinds.</summary>
        public bool TryConvert(string source, string destination, double value, out double converted)
        {
            return TryConvert(Find(source), Find(destination), value, out converted);
        }

        private static bool TryConvert(UnitInfo source, UnitInfo destination, double value, out double converted)
        {
            converted = double.NaN;
            if (source == null || destination == null || source.Kind != destination.Kind)
            {
                return false;
            }
            converted = ((value * source.Factor + source.Offset) - destination.Offset) / destination.Factor;
            return true;
        }

        private static UnitInfo Find(Unit unit)
        {
            return s_Units.FirstOrDefault(item => item.Unit == unit);
        }

        private static UnitInfo Find(string unitText)
        {
            if (string.IsNullOrWhiteSpace(unitText))
            {
                return null;
            }
            // The micro sign is written as U+00B5, the Greek letter mu or a plain "u"; litre as l or L.
            string text = unitText.Trim().Replace('\u03BC', '\u00B5');
            if (text.Length > 1 && (text[0] == 'u' || text[0] == 'U') && char.IsLetter(text[1]))
            {
                text = "\u00B5" + text.Substring(1);
            }
            return s_Units.FirstOrDefault(item => item.Names.Contains(text))
                ?? s_Units.FirstOrDefault(item => item.Names.Any(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
