// Stand-in for the host's unit operations that the network blocks wrap (Compressor, Pipe, Valve,
// Pump) and for the pipe's auxiliary types (FlowPackage, ThermalEditorDefinitions). Each one
// computes its outlet stream from its inlet: Calculate(new object[] { inlet, outlet, energy }).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;
using PP = WELNOLIO.Thermodynamics.PropertyPackages.PropertyPackage;
using WELNOLIO.Thermodynamics.Streams;
using WELNOLIO.UnitOperations.UnitOperations.Auxiliary.Pipe;
using Units = WELNOLIO.SharedClasses.SystemsOfUnits;

namespace WELNOLIO.UnitOperations.UnitOperations.Auxiliary.Pipe
{
    /// <summary>
    /// Imitates the host unit operations with closed-form models: each Calculate takes the inlet,
    /// outlet and energy stream from an object array, works out an outlet pressure and specific
    /// enthalpy, and passes them to SetOutlet, which copies the inlet onto the outlet and
    /// recalculates it. Each model keeps its results in properties, which GetPropertyValue and
    /// GetPropertyUnit look up by name through Results.
    /// </summary>
    public enum FlowPackage { BeggsBrill, Lockhart_Martinelli, Petalas_Aziz }

    public enum ThermalProfileType { Adiabatic, Ambient_Temperature_and_HTC }

    /// <summary>A plain thermal profile: adiabatic, or an ambient temperature with an overall heat transfer coefficient.</summary>
    public class ThermalEditorDefinitions
    {
        public ThermalProfileType Type { get; set; } = ThermalProfileType.Adiabatic;
        /// <summary>K</summary>
        public double AmbientTemperature { get; set; } = 298.15;
        /// <summary>W/(m2 K)</summary>
        public double HeatTransferCoefficient { get; set; }
    }
}

namespace WELNOLIO.UnitOperations.UnitOperations
{
    /// <summary>The shared part of the host unit operations: streams in and out, and the results as properties.</summary>
    public abstract class HostUnitOperation : UnitOpBaseClass
    {
        public const double g = 9.80665;

        /// <summary>Each result: name, SI value and unit in the given system.</summary>
        protected abstract List<Tuple<string, double, string>> Results(IUnitsOfMeasure su);

        public override string[] GetDefaultProperties() => Results(new Units.SI()).Select(r => r.Item1).ToArray();

        public override object GetPropertyValue(string prop, IUnitsOfMeasure su = null)
        {
            var r = Results(su ?? new Units.SI()).First(x => x.Item1 == prop);
            return Units.Converter.ConvertFromSI(r.Item3, r.Item2);
        }

        public override string GetPropertyUnit(string prop, IUnitsOfMeasure su = null) => Results(su ?? new Units.SI()).First(x => x.Item1 == prop).Item3;

        protected static Tuple<string, double, string> R(string name, double value, string unit) => Tuple.Create(name, value, unit);

        /// <summary>Sets the outlet to the inlet's flow at the given pressure and specific enthalpy.</summary>
        protected void SetOutlet(MaterialStream inlet, MaterialStream outlet, double P, double H)
        {
            if (P <= 0) throw new Exception($"{GetDisplayName()}: the outlet pressure would be {P} Pa.");
            outlet.PropertyPackage = inlet.PropertyPackage;
            outlet.AssignFromPhase(PhaseLabel.Mixture, inlet);
            outlet.SetPressure(P);
            outlet.SetMassEnthalpy(H);
            outlet.SpecType = StreamSpec.Pressure_and_Enthalpy;
            outlet.Calculate();
        }

        protected static double Cp(MaterialStream s) => PP.HeatCapacity(s.GetPhase("Overall").Compounds.Values);
    }

    /// <summary>Ideal-gas compression along an adiabatic or polytropic path with an efficiency.</summary>
    public class Compressor : HostUnitOperation
    {
        public enum CalculationMode { OutletPressure, DeltaP, Power_Required, Energy_Stream, Adiabatic_Head, PerformanceCurves }
        public enum ProcessPathType { Adiabatic, Polytropic }

        public CalculationMode CalcMode { get; set; } = CalculationMode.OutletPressure;
        public ProcessPathType ProcessPath { get; set; } = ProcessPathType.Adiabatic;
        public double Speed { get; set; } = 1500;
        public double DeltaP { get; set; }
        public double POut { get; set; }
        public double DeltaQ { get; set; }
        public double AdiabaticEfficiency { get; set; } = 75;
        public double PolytropicEfficiency { get; set; } = 75;
        public double AdiabaticHead { get; set; }
        public double PolytropicHead { get; set; }
        public double DeltaT { get; set; }
        public double OutletTemperature { get; set; }
        /// <summary>Performance curve: head (m) against inlet volumetric flow (m3/s).</summary>
        public List<double> CurveFlow { get; set; } = new List<double>();
        public List<double> CurveHead { get; set; } = new List<double>();

        public override void Calculate(object args = null)
        {
            var a = (object[])args;
            MaterialStream inlet = (MaterialStream)a[0], outlet = (MaterialStream)a[1];
            var energy = (Streams.EnergyStream)a[2];
            double m = inlet.GetMassFlow(), T1 = inlet.GetTemperature(), P1 = inlet.GetPressure(), cp = Cp(inlet);
            double Rs = PP.R / (inlet.GetPhase("Overall").Properties.molecularWeight.GetValueOrDefault() / 1000);
            double k = cp / (cp - Rs);
            // head (J/kg) = Rs T1 / e ((P2/P1)^e - 1), e = (k - 1)/k adiabatic, (k - 1)/(k eta_p) polytropic
            double ead = (k - 1) / k, epol = ead / (PolytropicEfficiency / 100);
            bool adiabatic = ProcessPath == ProcessPathType.Adiabatic;
            double e = adiabatic ? ead : epol, eta = (adiabatic ? AdiabaticEfficiency : PolytropicEfficiency) / 100;
            Func<double, double> head = P2 => Rs * T1 / e * (Math.Pow(P2 / P1, e) - 1);
            Func<double, double> pressure = h => P1 * Math.Pow(1 + h * e / (Rs * T1), 1 / e);
            double P = 0;
            switch (CalcMode)
            {
                case CalculationMode.OutletPressure: P = POut; break;
                case CalculationMode.DeltaP: P = P1 + DeltaP; break;
                case CalculationMode.Energy_Stream: P = pressure(energy.EnergyFlow.GetValueOrDefault() / m * eta); break;
                case CalculationMode.Power_Required: P = pressure(DeltaQ / m * eta); break;
                case CalculationMode.Adiabatic_Head: P = pressure((adiabatic ? AdiabaticHead : PolytropicHead) * g); break;
                case CalculationMode.PerformanceCurves: P = pressure(Interpolate(CurveFlow, CurveHead, inlet.GetVolumetricFlow()) * g); break;
            }
            double w = head(P) / eta;
            SetOutlet(inlet, outlet, P, inlet.GetMassEnthalpy() + w);
            DeltaP = P - P1;
            POut = P;
            DeltaQ = m * w;
            AdiabaticHead = Rs * T1 / ead * (Math.Pow(P / P1, ead) - 1) / g;
            PolytropicHead = Rs * T1 / epol * (Math.Pow(P / P1, epol) - 1) / g;
            OutletTemperature = outlet.GetTemperature();
            DeltaT = OutletTemperature - T1;
            energy.EnergyFlow = DeltaQ;
        }

        static double Interpolate(List<double> x, List<double> y, double at)
        {
            if (x.Count == 0) throw new Exception("Compressor: the performance curve has no points.");
            int i = 1;
            while (i < x.Count - 1 && x[i] < at) i++;
            return x.Count == 1 ? y[0] : y[i - 1] + (y[i] - y[i - 1]) * (at - x[i - 1]) / (x[i] - x[i - 1]);
        }

        protected override List<Tuple<string, double, string>> Results(IUnitsOfMeasure su) => new List<Tuple<string, double, string>>
        {
            R("Pressure Increase", DeltaP, su.deltaP), R("Outlet Pressure", POut, su.pressure), R("Power Required", DeltaQ, su.heatflow),
            R("Adiabatic Head", AdiabaticHead, su.distance), R("Polytropic Head", PolytropicHead, su.distance),
            R("Temperature Increase", DeltaT, su.deltaT), R("Outlet Temperature", OutletTemperature, su.temperature),
            R("Adiabatic Efficiency", AdiabaticEfficiency, "%"), R("Polytropic Efficiency", PolytropicEfficiency, "%"),
        };
    }

    /// <summary>Darcy-Weisbach pressure drop with the fully rough friction factor, and the thermal profile.</summary>
    public class Pipe : HostUnitOperation
    {
        public double Length { get; set; } = 100;
        public double Diameter { get; set; } = 0.1;
        public double Roughness { get; set; } = 4.6e-5;
        /// <summary>Outlet height less inlet height, m.</summary>
        public double Elevation { get; set; }
        public FlowPackage SelectedFlowPackage { get; set; }
        public double TolP { get; set; } = 10;
        public double TolT { get; set; } = 0.1;
        public int MaxPressureIterations { get; set; } = 100;
        public int MaxTemperatureIterations { get; set; } = 100;
        public bool IncludeJTEffect { get; set; }
        [XmlIgnore] public ThermalEditorDefinitions ThermalProfile { get; set; } = new ThermalEditorDefinitions();
        public double DeltaP { get; set; }
        public double DeltaT { get; set; }
        public double Velocity { get; set; }
        public double FrictionFactor { get; set; }
        public double HeatExchanged { get; set; }

        public override void Calculate(object args = null)
        {
            var a = (object[])args;
            MaterialStream inlet = (MaterialStream)a[0], outlet = (MaterialStream)a[1];
            double m = inlet.GetMassFlow(), P1 = inlet.GetPressure(), T1 = inlet.GetTemperature(), cp = Cp(inlet);
            double area = Math.PI * Diameter * Diameter / 4;
            FrictionFactor = 0.25 / Math.Pow(Math.Log10(Roughness / (3.7 * Diameter)), 2);
            double T2 = T1, P2 = P1;
            if (ThermalProfile.Type == ThermalProfileType.Ambient_Temperature_and_HTC)
            {
                double ua = ThermalProfile.HeatTransferCoefficient * Math.PI * Diameter * Length;
                T2 = ThermalProfile.AmbientTemperature + (T1 - ThermalProfile.AmbientTemperature) * (m > 0 ? Math.Exp(-ua / (m * cp)) : 0);
            }
            // The mean density depends on the outlet pressure: iterate until it settles.
            for (int i = 0; ; i++)
            {
                double Tm = (T1 + T2) / 2, Pm = (P1 + P2) / 2;
                var comps = inlet.GetPhase("Overall").Compounds.Values;
                double rho = 1 / comps.Sum(c => c.MassFraction.GetValueOrDefault() / PP.Density(c.ConstantProperties, Tm, Math.Max(Pm, 1)));
                Velocity = m / (rho * area);
                double P = P1 - FrictionFactor * Length / Diameter * rho * Velocity * Velocity / 2 - rho * g * Elevation;
                bool done = Math.Abs(P - P2) < TolP;
                P2 = P;
                if (done) break;
                if (i >= MaxPressureIterations) throw new Exception("Pipe: the pressure did not converge.");
            }
            SetOutlet(inlet, outlet, P2, cp * T2);
            DeltaP = P1 - P2;
            DeltaT = T2 - T1;
            HeatExchanged = m * cp * DeltaT;
        }

        protected override List<Tuple<string, double, string>> Results(IUnitsOfMeasure su) => new List<Tuple<string, double, string>>
        {
            R("Pressure Drop", DeltaP, su.deltaP), R("Temperature Change", DeltaT, su.deltaT), R("Velocity", Velocity, "m/s"),
            R("Friction Factor", FrictionFactor, ""), R("Heat Exchanged", HeatExchanged, su.heatflow),
        };
    }

    /// <summary>An isenthalpic valve with a pressure drop or an outlet pressure.</summary>
    public class Valve : HostUnitOperation
    {
        public enum CalculationMode { DeltaP, OutletPressure }

        public CalculationMode CalcMode { get; set; } = CalculationMode.DeltaP;
        public double DeltaP { get; set; }
        public double OutletPressure { get; set; }
        public double DeltaT { get; set; }

        public override void Calculate(object args = null)
        {
            var a = (object[])args;
            MaterialStream inlet = (MaterialStream)a[0], outlet = (MaterialStream)a[1];
            double P = CalcMode == CalculationMode.DeltaP ? inlet.GetPressure() - DeltaP : OutletPressure;
            SetOutlet(inlet, outlet, P, inlet.GetMassEnthalpy());
            DeltaP = inlet.GetPressure() - P;
            OutletPressure = P;
            DeltaT = outlet.GetTemperature() - inlet.GetTemperature();
        }

        protected override List<Tuple<string, double, string>> Results(IUnitsOfMeasure su) => new List<Tuple<string, double, string>>
        {
            R("Pressure Drop", DeltaP, su.deltaP), R("Outlet Pressure", OutletPressure, su.pressure), R("Temperature Change", DeltaT, su.deltaT),
        };
    }

    /// <summary>A pump with a pressure rise or an outlet pressure and an efficiency; the lost work heats the liquid.</summary>
    public class Pump : HostUnitOperation
    {
        public enum CalculationMode { Delta_P, OutletPressure }

        public CalculationMode CalcMode { get; set; } = CalculationMode.Delta_P;
        public double DeltaP { get; set; }
        public double Pout { get; set; }
        /// <summary>%</summary>
        public double Efficiency { get; set; } = 75;
        public double DeltaQ { get; set; }
        public double DeltaT { get; set; }

        public override void Calculate(object args = null)
        {
            var a = (object[])args;
            MaterialStream inlet = (MaterialStream)a[0], outlet = (MaterialStream)a[1];
            double P1 = inlet.GetPressure(), P = CalcMode == CalculationMode.Delta_P ? P1 + DeltaP : Pout;
            double w = (P - P1) / inlet.GetPhase("Overall").Properties.density.GetValueOrDefault() / (Efficiency / 100);
            SetOutlet(inlet, outlet, P, inlet.GetMassEnthalpy() + w);
            DeltaP = P - P1;
            Pout = P;
            DeltaQ = inlet.GetMassFlow() * w;
            DeltaT = outlet.GetTemperature() - inlet.GetTemperature();
            if (a.Length > 2 && a[2] is Streams.EnergyStream es) es.EnergyFlow = DeltaQ;
        }

        protected override List<Tuple<string, double, string>> Results(IUnitsOfMeasure su) => new List<Tuple<string, double, string>>
        {
            R("Pressure Increase", DeltaP, su.deltaP), R("Outlet Pressure", Pout, su.pressure), R("Power Required", DeltaQ, su.heatflow),
            R("Efficiency", Efficiency, "%"), R("Temperature Increase", DeltaT, su.deltaT),
        };
    }
}
