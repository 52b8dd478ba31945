// Stand-in for the host's thermodynamics: a plain property package (compounds with constant
// properties; liquid below the normal boiling point, ideal gas above it; enthalpy = cp * T) and
// the material and energy streams. SI units: K, Pa, kg/s, mol/s, J/kg, m3/s.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;
using WELNOLIO.SharedClasses.UnitOperations;
using WELNOLIO.Thermodynamics.PropertyPackages;

namespace WELNOLIO.Thermodynamics.PropertyPackages
{
    /// <summary>
    /// Models streams of constant-property compounds that a PropertyPackage holds by name, and
    /// setting that package on a MaterialStream gives each phase an entry per compound. Calculate
    /// first derives totals and fractions, with molar flow equal to mass flow over molar weight
    /// times 1000. Flash then sets enthalpy to cp × T, or, under a pressure-enthalpy spec with
    /// positive cp, sets T to H / cp. Each compound moves wholly to vapor above its boiling point
    /// and otherwise to liquid. Density is the inverse of the summed mass fraction over compound
    /// density: an 18 g/mol gas at 400 K and 101325 Pa gives about 0.548 kg/m3.
    /// </summary>
    public class ConstantProperties
    {
        public string Name;
        /// <summary>g/mol</summary>
        public double Molar_Weight;
        /// <summary>J/(kg K)</summary>
        public double HeatCapacity;
        /// <summary>K</summary>
        public double Normal_Boiling_Point;
        /// <summary>kg/m3</summary>
        public double Liquid_Density;
    }

    public class PropertyPackage : IPropertyPackage
    {
        public const double R = 8.314462618;
        public string Name { get; set; } = "Ideal";
        public ISimulationObject CurrentMaterialStream { get; set; }
        public Dictionary<string, ConstantProperties> Compounds = new Dictionary<string, ConstantProperties>();

        public void AddCompound(string name, double molarWeight, double heatCapacity, double boilingPoint, double liquidDensity) =>
            Compounds[name] = new ConstantProperties { Name = name, Molar_Weight = molarWeight, HeatCapacity = heatCapacity, Normal_Boiling_Point = boilingPoint, Liquid_Density = liquidDensity };

        /// <summary>Mass-weighted heat capacity of a list of compounds.</summary>
        public static double HeatCapacity(IEnumerable<Streams.Compound> compounds)
        {
            double m = compounds.Sum(c => c.MassFraction.GetValueOrDefault());
            return m > 0 ? compounds.Sum(c => c.MassFraction.GetValueOrDefault() * c.ConstantProperties.HeatCapacity) / m : 0;
        }

        /// <summary>Density of one compound at T and P: ideal gas above its boiling point, liquid below.</summary>
        public static double Density(ConstantProperties c, double T, double P) =>
            T > c.Normal_Boiling_Point ? P * c.Molar_Weight / 1000 / (R * T) : c.Liquid_Density;

        /// <summary>PT flash (enthalpy from T) or PH flash (T from enthalpy), then phases and densities.</summary>
        public void Flash(Streams.MaterialStream s, StreamSpec spec)
        {
            var ov = s.GetPhase("Overall");
            var p = ov.Properties;
            double cp = HeatCapacity(ov.Compounds.Values);
            if (spec == StreamSpec.Pressure_and_Enthalpy && cp > 0) p.temperature = p.enthalpy / cp;
            else p.enthalpy = cp * p.temperature;
            double T = p.temperature.GetValueOrDefault(), P = p.pressure.GetValueOrDefault(), vol = 0;
            foreach (var c in ov.Compounds.Values)
            {
                bool vapor = T > c.ConstantProperties.Normal_Boiling_Point;
                s.GetPhase("Vapor").Compounds[c.Name].MassFlow = vapor ? c.MassFlow : 0;
                s.GetPhase("Liquid").Compounds[c.Name].MassFlow = vapor ? 0 : c.MassFlow;
                vol += c.MassFraction.GetValueOrDefault() / Density(c.ConstantProperties, T, P);
            }
            p.density = vol > 0 ? 1 / vol : 0;
            p.volumetric_flow = p.density > 0 ? p.massflow / p.density : 0;
            foreach (var ph in new[] { s.GetPhase("Vapor"), s.GetPhase("Liquid") }) s.Normalize(ph);
        }
    }
}

namespace WELNOLIO.Thermodynamics.Streams
{
    public class Compound
    {
        public string Name;
        public ConstantProperties ConstantProperties;
        public double? MassFlow = 0, MolarFlow = 0, MassFraction = 0, MoleFraction = 0;
    }

    public class PhaseProperties
    {
        public double? temperature = 298.15, pressure = 101325, enthalpy = 0, massflow = 0, molarflow = 0, molecularWeight = 0, density = 0, volumetric_flow = 0;
    }

    public class Phase
    {
        public string Name;
        public PhaseProperties Properties = new PhaseProperties();
        public Dictionary<string, Compound> Compounds = new Dictionary<string, Compound>();
    }

    public class MaterialStream : BaseClass
    {
        public StreamSpec SpecType { get; set; } = StreamSpec.Temperature_and_Pressure;
        readonly Dictionary<string, Phase> phases = new[] { "Overall", "Vapor", "Liquid" }.ToDictionary(n => n, n => new Phase { Name = n });

        public Phase GetPhase(string name) => phases[name];

        Phase Overall => phases["Overall"];

        /// <summary>Setting the package gives the stream its compounds.</summary>
        public override IPropertyPackage PropertyPackage
        {
            get => base.PropertyPackage;
            set
            {
                base.PropertyPackage = value;
                if (!(value is PropertyPackage pp)) return;
                foreach (var ph in phases.Values)
                    foreach (var cp in pp.Compounds.Values)
                    {
                        if (!ph.Compounds.ContainsKey(cp.Name)) ph.Compounds[cp.Name] = new Compound { Name = cp.Name };
                        ph.Compounds[cp.Name].ConstantProperties = cp;
                    }
                Normalize(Overall);
            }
        }

        /// <summary>Totals, fractions and molar flows of a phase from its compound mass flows.</summary>
        public void Normalize(Phase ph)
        {
            double m = ph.Compounds.Values.Sum(c => c.MassFlow.GetValueOrDefault());
            foreach (var c in ph.Compounds.Values.Where(c => c.ConstantProperties != null))
                c.MolarFlow = c.MassFlow / c.ConstantProperties.Molar_Weight * 1000;
            double n = ph.Compounds.Values.Sum(c => c.MolarFlow.GetValueOrDefault());
            foreach (var c in ph.Compounds.Values)
            {
                if (m > 0) c.MassFraction = c.MassFlow / m;
                if (n > 0) c.MoleFraction = c.MolarFlow / n;
            }
            ph.Properties.massflow = m;
            ph.Properties.molarflow = n;
            double invmw = ph.Compounds.Values.Where(c => c.ConstantProperties != null).Sum(c => c.MassFraction.GetValueOrDefault() / c.ConstantProperties.Molar_Weight);
            ph.Properties.molecularWeight = invmw > 0 ? 1 / invmw : 0;
        }

        public override void Calculate(object args = null)
        {
            if (!(PropertyPackage is PropertyPackage pp)) throw new Exception($"{Name}: no property package.");
            Normalize(Overall);
            pp.Flash(this, SpecType);
        }

        public double GetMassFlow() => Overall.Properties.massflow.GetValueOrDefault();
        public double GetMolarFlow() => Overall.Compounds.Values.Sum(c => c.MassFlow.GetValueOrDefault() / c.ConstantProperties.Molar_Weight * 1000);
        public double GetPressure() => Overall.Properties.pressure.GetValueOrDefault();
        public double GetTemperature() => Overall.Properties.temperature.GetValueOrDefault();
        public double GetMassEnthalpy() => Overall.Properties.enthalpy.GetValueOrDefault();

        public double GetVolumetricFlow()
        {
            double T = GetTemperature(), P = GetPressure();
            return Overall.Compounds.Values.Sum(c => c.MassFlow.GetValueOrDefault() / PropertyPackages.PropertyPackage.Density(c.ConstantProperties, T, P));
        }

        public void SetPressure(double value) => Overall.Properties.pressure = value;
        public void SetTemperature(double value) => Overall.Properties.temperature = value;
        public void SetMassEnthalpy(double value) => Overall.Properties.enthalpy = value;

        /// <summary>Keeps the composition and scales every compound to the new total.</summary>
        public void SetMassFlow(double value)
        {
            Normalize(Overall);
            foreach (var c in Overall.Compounds.Values) c.MassFlow = c.MassFraction * value;
            Normalize(Overall);
        }

        public void SetMolarFlow(double value)
        {
            Normalize(Overall);
            SetMassFlow(value * Overall.Properties.molecularWeight.GetValueOrDefault() / 1000);
        }

        public void SetVolumetricFlow(double value)
        {
            double q = GetVolumetricFlow(), m = GetMassFlow();
            if (q <= 0) { SetMassFlow(1); q = GetVolumetricFlow(); m = 1; }
            SetMassFlow(value * m / q);
        }

        /// <summary>Mixes another stream into this one: mass and enthalpy add, the lower pressure wins.</summary>
        public MaterialStream Add(MaterialStream other, double factor)
        {
            double m1 = GetMassFlow(), m2 = other.GetMassFlow() * factor;
            if (m1 + m2 > 0) SetMassEnthalpy((m1 * GetMassEnthalpy() + m2 * other.GetMassEnthalpy()) / (m1 + m2));
            SetPressure(Math.Min(GetPressure(), other.GetPressure()));
            foreach (var c in other.Overall.Compounds.Values)
            {
                if (!Overall.Compounds.ContainsKey(c.Name)) Overall.Compounds[c.Name] = new Compound { Name = c.Name, ConstantProperties = c.ConstantProperties };
                Overall.Compounds[c.Name].MassFlow += c.MassFlow * factor;
            }
            Normalize(Overall);
            return this;
        }

        /// <summary>
        /// Takes the state of another stream and the compound flows of one of its phases. A phase
        /// keeps the stream's temperature, so its enthalpy is its own cp * T.
        /// </summary>
        public void AssignFromPhase(PhaseLabel phase, MaterialStream from)
        {
            var src = from.GetPhase(phase == PhaseLabel.Mixture ? "Overall" : phase.ToString());
            SetPressure(from.GetPressure());
            SetTemperature(from.GetTemperature());
            foreach (var c in src.Compounds.Values)
            {
                if (!Overall.Compounds.ContainsKey(c.Name)) Overall.Compounds[c.Name] = new Compound { Name = c.Name, ConstantProperties = c.ConstantProperties };
                Overall.Compounds[c.Name].MassFlow = c.MassFlow;
            }
            Normalize(Overall);
            SetMassEnthalpy(phase == PhaseLabel.Mixture ? from.GetMassEnthalpy() : PropertyPackages.PropertyPackage.HeatCapacity(Overall.Compounds.Values) * from.GetTemperature());
        }

        public override object CloneXML()
        {
            var ms = (MaterialStream)base.CloneXML();
            ms.PropertyPackage = PropertyPackage;
            ms.FlowSheet = FlowSheet;
            return ms;
        }

        public override List<XElement> SaveData()
        {
            var data = base.SaveData();
            var p = Overall.Properties;
            data.Add(new XElement("State", new XAttribute("T", p.temperature), new XAttribute("P", p.pressure), new XAttribute("H", p.enthalpy)));
            data.Add(new XElement("Compounds", Overall.Compounds.Values.Select(c => new XElement("Compound", new XAttribute("Name", c.Name), new XAttribute("MassFlow", c.MassFlow), new XAttribute("MassFraction", c.MassFraction)))));
            return data;
        }

        public override bool LoadData(List<XElement> data)
        {
            base.LoadData(data);
            double D(XElement e, string a) => double.Parse(e.Attribute(a).Value, CultureInfo.InvariantCulture);
            var st = data.FirstOrDefault(e => e.Name == "State");
            if (st != null) { SetTemperature(D(st, "T")); SetPressure(D(st, "P")); SetMassEnthalpy(D(st, "H")); }
            foreach (var e in data.Where(e => e.Name == "Compounds").SelectMany(e => e.Elements()))
            {
                var name = e.Attribute("Name").Value;
                if (!Overall.Compounds.ContainsKey(name)) Overall.Compounds[name] = new Compound { Name = name };
                Overall.Compounds[name].MassFlow = D(e, "MassFlow");
                Overall.Compounds[name].MassFraction = D(e, "MassFraction");
            }
            Normalize(Overall);
            return true;
        }

        public override string[] GetDefaultProperties() => new[] { "Temperature", "Pressure", "Mass Flow", "Molar Flow", "Volumetric Flow", "Density", "Enthalpy" };

        public override object GetPropertyValue(string prop, IUnitsOfMeasure su = null)
        {
            su = su ?? new SharedClasses.SystemsOfUnits.SI();
            var p = Overall.Properties;
            var values = new Dictionary<string, double> { ["Temperature"] = GetTemperature(), ["Pressure"] = GetPressure(), ["Mass Flow"] = GetMassFlow(), ["Molar Flow"] = GetMolarFlow(), ["Volumetric Flow"] = p.volumetric_flow.GetValueOrDefault(), ["Density"] = p.density.GetValueOrDefault(), ["Enthalpy"] = GetMassEnthalpy() };
            return SharedClasses.SystemsOfUnits.Converter.ConvertFromSI(GetPropertyUnit(prop, su), values[prop]);
        }

        public override string GetPropertyUnit(string prop, IUnitsOfMeasure su = null)
        {
            su = su ?? new SharedClasses.SystemsOfUnits.SI();
            var units = new Dictionary<string, string> { ["Temperature"] = su.temperature, ["Pressure"] = su.pressure, ["Mass Flow"] = su.massflow, ["Molar Flow"] = su.molarflow, ["Volumetric Flow"] = su.volumetricFlow, ["Density"] = su.density, ["Enthalpy"] = su.enthalpy };
            return units[prop];
        }
    }
}

namespace WELNOLIO.UnitOperations.Streams
{
    public class EnergyStream : BaseClass
    {
        /// <summary>W</summary>
        public double? EnergyFlow { get; set; } = 0;
    }
}
