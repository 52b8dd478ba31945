using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;
using WELNOLIO.Thermodynamics.Streams;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// A junction: it mixes its inlet streams into its outlet streams. The streams are keyed by
    /// port index and saved with the node, so a warm start works after a save, load or clone.
    /// </summary>
    public class Node : NetworkBlock
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Node;

        protected override string IconName => "network-node.png";

        protected override int InletPorts => 5;

        protected override int OutletPorts => 5;

        public Dictionary<int, MaterialStream> InletMaterialStreams = new Dictionary<int, MaterialStream>();

        public Dictionary<int, MaterialStream> OutletMaterialStreams = new Dictionary<int, MaterialStream>();

        /// <summary>
        /// Pa. Zero leaves the first guess to the solver.
        /// </summary>
        public double PressureEstimate { get; set; }

        public override string Description => "Network Node";

        public override string GetDisplayName()
        {
            return "Node";
        }

        public bool IsConnectedToSource()
        {
            return GraphicObject.InputConnectors.Any(c => c.IsAttached && c.AttachedConnector.AttachedFrom.Owner is Source);
        }

        public bool IsConnectedToSink()
        {
            return GraphicObject.OutputConnectors.Any(c => c.IsAttached && c.AttachedConnector.AttachedTo.Owner is Sink);
        }

        public int GetNumberOfAttachedInletPorts()
        {
            return GraphicObject.InputConnectors.Count(c => c.IsAttached);
        }

        public int GetNumberOfAttachedOutletPorts()
        {
            return GraphicObject.OutputConnectors.Count(c => c.IsAttached);
        }

        public bool IsSingleInlet()
        {
            return GetNumberOfAttachedInletPorts() == 1;
        }

        public bool IsSingleOutlet()
        {
            return GetNumberOfAttachedOutletPorts() == 1;
        }

        /// <summary>
        /// Mass and enthalpy add up and the lowest inlet pressure wins. A single outlet takes the
        /// mixture; several outlets take the mixture's composition, pressure and specific
        /// enthalpy, and keep only the total mass flow that the solver gave them.
        /// </summary>
        public override void Calculate(object args = null)
        {
            MaterialStream mix = null;
            foreach (var ms in InletMaterialStreams.Values)
            {
                Owner.SetupStreamForCalc(ms);
                if (mix == null) mix = (MaterialStream)ms.CloneXML();
                else mix.Add(ms, 1.0);
            }
            foreach (var ms in OutletMaterialStreams.Values)
            {
                Owner.SetupStreamForCalc(ms);
                var flow = ms.GetMassFlow();
                ms.AssignFromPhase(PhaseLabel.Mixture, mix);
                if (OutletMaterialStreams.Count > 1) ms.SetMassFlow(flow);
                ms.SpecType = StreamSpec.Pressure_and_Enthalpy;
                ms.Calculate();
            }
        }

        /// <summary>
        /// The residuals are relative: the difference over the larger side, zero when both are zero.
        /// </summary>
        static double GetRelativeDifference(double a, double b)
        {
            var scale = Math.Max(Math.Abs(a), Math.Abs(b));
            return scale > 0 ? (a - b) / scale : 0;
        }

        public double GetMassBalance()
        {
            return GetRelativeDifference(InletMaterialStreams.Values.Sum(s => s.GetMassFlow()), OutletMaterialStreams.Values.Sum(s => s.GetMassFlow()));
        }

        /// <summary>
        /// All the streams that meet at a node are at one pressure: the spread of the inlet
        /// pressures over the highest.
        /// </summary>
        public double GetPressureBalance()
        {
            if (InletMaterialStreams.Count == 0) return 0;
            return GetRelativeDifference(InletMaterialStreams.Values.Max(s => s.GetPressure()), InletMaterialStreams.Values.Min(s => s.GetPressure()));
        }

        public double GetEnergyBalance()
        {
            return GetRelativeDifference(InletMaterialStreams.Values.Sum(s => s.GetMassFlow() * s.GetMassEnthalpy()), OutletMaterialStreams.Values.Sum(s => s.GetMassFlow() * s.GetMassEnthalpy()));
        }

        public override List<XElement> SaveData()
        {
            var data = base.SaveData();
            data.Add(new XElement("InletMaterialStreams", InletMaterialStreams.Select(p => new XElement("Stream", new XAttribute("Port", p.Key), p.Value.SaveData()))));
            data.Add(new XElement("OutletMaterialStreams", OutletMaterialStreams.Select(p => new XElement("Stream", new XAttribute("Port", p.Key), p.Value.SaveData()))));
            return data;
        }

        public override bool LoadData(List<XElement> data)
        {
            foreach (var name in new[] { "InletMaterialStreams", "OutletMaterialStreams" })
            {
                var list = name == "InletMaterialStreams" ? InletMaterialStreams : OutletMaterialStreams;
                list.Clear();
                foreach (var xel in data.Where(x => x.Name == name).SelectMany(x => x.Elements()))
                {
                    var ms = new MaterialStream();
                    ms.LoadData(xel.Elements().ToList());
                    list.Add(int.Parse(xel.Attribute("Port").Value, CultureInfo.InvariantCulture), ms);
                }
            }
            return base.LoadData(data);
        }

        protected override void PopulateSettings(Eto.Forms.DynamicLayout layout, IUnitsOfMeasure su, string nf)
        {
            AddValueRow(layout, nf, "Pressure Estimate", su.pressure, PressureEstimate, v => PressureEstimate = v);
        }

        protected override List<Tuple<string, double, string>> GetResults(IUnitsOfMeasure su)
        {
            return new List<Tuple<string, double, string>>
            {
                Tuple.Create("Pressure Estimate", PressureEstimate, su.pressure),
                Tuple.Create("Mass Balance Residual", GetMassBalance(), ""),
                Tuple.Create("Pressure Balance Residual", GetPressureBalance(), ""),
                Tuple.Create("Energy Balance Residual", GetEnergyBalance(), ""),
            };
        }

    }

}
