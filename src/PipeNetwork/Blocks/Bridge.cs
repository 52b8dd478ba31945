/*
 * Passes a stream straight through from one node to another. It copies the mixture phase of the
 * upstream node's outlet stream into the downstream node's inlet stream and recalculates that
 * stream at pressure and enthalpy. It then records the outlet's pressure, temperature and mass
 * flow as the block's results.
 */
using System;
using System.Collections.Generic;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// Joins two nodes: the outlet takes the inlet's state unchanged.
    /// </summary>
    public class Bridge : NetworkBlock
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Bridge;

        protected override string IconName => "network-bridge.png";

        protected override int InletPorts => 1;

        protected override int OutletPorts => 1;

        public double Pressure { get; set; }

        public double Temperature { get; set; }

        public double MassFlow { get; set; }

        public override string Description => "Network Bridge";

        public override string GetDisplayName()
        {
            return "Bridge";
        }

        public override void Calculate(object args = null)
        {
            var inletstr = InletStream();
            var outletstr = OutletStream(0);
            // Both streams go through the owner's preparation before any copy or calculation, so
            // Owner must be set beforehand.
            Owner.SetupStreamForCalc(inletstr);
            Owner.SetupStreamForCalc(outletstr);
            outletstr.AssignFromPhase(PhaseLabel.Mixture, inletstr);
            // Fixing pressure and enthalpy makes the temperature follow from the copied enthalpy,
            // so the passage is isenthalpic.
            outletstr.SpecType = StreamSpec.Pressure_and_Enthalpy;
            outletstr.Calculate();
            // These values are read only after the outlet is calculated, so they stay at zero
            // until the first Calculate.
            Pressure = outletstr.GetPressure();
            Temperature = outletstr.GetTemperature();
            MassFlow = outletstr.GetMassFlow();
        }

        /// <summary>
        /// The values are in SI and the units are taken from the given system; GetPropertyValue
        /// does the conversion.
        /// </summary>
        protected override List<Tuple<string, double, string>> GetResults(IUnitsOfMeasure su)
        {
            return new List<Tuple<string, double, string>>
            {
                Tuple.Create("Pressure", Pressure, su.pressure),
                Tuple.Create("Temperature", Temperature, su.temperature),
                Tuple.Create("Mass Flow", MassFlow, su.massflow),
            };
        }

    }

}
