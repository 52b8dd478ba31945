// Stand-in for the host's flowsheet, unit systems and extension methods.
using System;
using System.Collections.Generic;
using System.Globalization;
using WELNOLIO.Interfaces;

namespace WELNOLIO.SharedClasses
{
    public class FlowsheetOptions : IFlowsheetOptions
    {
        public IUnitsOfMeasure SelectedUnitSystem { get; set; } = new SystemsOfUnits.SI();
        public string NumberFormat { get; set; } = "G6";
    }

    /// <summary>Holds the simulation objects; messages go to the console, forms are shown.</summary>
    public class Flowsheet : IFlowsheet
    {
        public Dictionary<string, ISimulationObject> SimulationObjects { get; } = new Dictionary<string, ISimulationObject>();
        public IFlowsheetOptions FlowsheetOptions { get; } = new FlowsheetOptions();

        public void AddObject(ISimulationObject obj)
        {
            obj.SetFlowsheet(this);
            SimulationObjects.Add(obj.Name, obj);
        }

        public void ShowMessage(string text, IFlowsheet.MessageType mtype) => Console.WriteLine($"[{mtype}] {text}");

        public void CheckStatus()
        {
            if (GlobalSettings.Settings.TaskCancellationTokenSource.IsCancellationRequested) throw new OperationCanceledException();
        }

        public void UpdateInterface() { }

        public void DisplayForm(object form) => ((System.Windows.Forms.Form)form).Show();
    }
}

namespace WELNOLIO.SharedClasses.SystemsOfUnits
{
    public class SI : IUnitsOfMeasure
    {
        public string pressure { get; set; } = "Pa";
        public string deltaP { get; set; } = "Pa";
        public string temperature { get; set; } = "K";
        public string deltaT { get; set; } = "K";
        public string massflow { get; set; } = "kg/s";
        public string molarflow { get; set; } = "mol/s";
        public string volumetricFlow { get; set; } = "m3/s";
        public string heatflow { get; set; } = "W";
        public string distance { get; set; } = "m";
        public string enthalpy { get; set; } = "J/kg";
        public string density { get; set; } = "kg/m3";
        public string heat_transf_coeff { get; set; } = "W/[m2.K]";
    }

    public static class Converter
    {
        // unit -> (factor, offset): SI = value * factor + offset
        static readonly Dictionary<string, double[]> units = new Dictionary<string, double[]>
        {
            ["kPa"] = new[] { 1e3, 0 }, ["bar"] = new[] { 1e5, 0 }, ["MPa"] = new[] { 1e6, 0 },
            ["C"] = new[] { 1, 273.15 }, ["kg/h"] = new[] { 1 / 3600.0, 0 }, ["kmol/h"] = new[] { 1 / 3.6, 0 },
            ["m3/h"] = new[] { 1 / 3600.0, 0 }, ["kW"] = new[] { 1e3, 0 }, ["kJ/kg"] = new[] { 1e3, 0 },
            ["mm"] = new[] { 1e-3, 0 }, ["km"] = new[] { 1e3, 0 },
        };

        public static double ConvertToSI(string unit, double value) =>
            unit != null && units.TryGetValue(unit, out var f) ? value * f[0] + f[1] : value;

        public static double ConvertFromSI(string unit, double value) =>
            unit != null && units.TryGetValue(unit, out var f) ? (value - f[1]) / f[0] : value;
    }
}

namespace WELNOLIO.ExtensionMethods
{
    public static class General
    {
        public static bool IsValidDoubleExpression(this string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        public static double ParseExpressionToDouble(this string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        public static double ConvertFromSI(this double value, string unit) => SharedClasses.SystemsOfUnits.Converter.ConvertFromSI(unit, value);

        public static void OpenURL(this string url) => System.Diagnostics.Process.Start(url);

        public static void UIThreadInvoke(this System.Windows.Forms.Control control, Action action) => control.Invoke(action);

        public static void SetFontAndPadding(this Eto.Forms.Window form) => form.Padding = new Eto.Drawing.Padding(5);
    }
}
