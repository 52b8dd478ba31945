/*
 * Splits the upstream node's outlet stream into its vapour and liquid phases. After calculating
 * the inlet, it records each phase's mass flow. It then copies the vapour phase into the node on
 * the first outlet connector and the liquid phase into the node on the second, recalculating each
 * at pressure and enthalpy.
 */
using System;
using System.Collections.Generic;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// A gas-liquid separator: one inlet; the vapour leaves through outlet port 1 and the liquid
    /// through outlet port 2.
    /// </summary>
    public class Separator : NetworkBlock
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Separator;

        protected override string IconName => "network-separator.png";

        protected override int InletPorts => 1;

        protected override int OutletPorts => 2;

        public double VaporMassFlow { get; set; }

        public double LiquidMassFlow { get; set; }

        public override string Description => "Network Separator";

        public override string GetDisplayName()
        {
            return "Separator";
        }

        public override void Calculate(object args = null)
        {
            var inletstr = InletStream();
            Owner.SetupStreamForCalc(inletstr);
            // The inlet is calculated first so that its phase split is current before the phase
            // flows are read.
            inletstr.Calculate();
            // A phase without a mass flow value counts as zero.
            VaporMassFlow = inletstr.GetPhase("Vapor").Properties.massflow.GetValueOrDefault();
            LiquidMassFlow = inletstr.GetPhase("Liquid").Properties.massflow.GetValueOrDefault();
            // Index 0 pairs the vapour phase with the first outlet connector and index 1 pairs the
            // liquid phase with the second.
            var phases = new[] { PhaseLabel.Vapor, PhaseLabel.Liquid };
            for (int i = 0; i < 2; i++)
            {
                // An unattached outlet is skipped, so a separator with only one outlet line still
                // calculates, and both phase flows are still reported.
                if (!GraphicObject.OutputConnectors[i].IsAttached) continue;
                var outletstr = OutletStream(i);
                Owner.SetupStreamForCalc(outletstr);
                outletstr.AssignFromPhase(phases[i], inletstr);
                // Pressure and enthalpy fix the outlet state, so each outlet leaves at the inlet's
                // pressure with its phase's enthalpy.
                outletstr.SpecType = StreamSpec.Pressure_and_Enthalpy;
                outletstr.Calculate();
            }
        }

        protected override List<Tuple<string, double, string>> GetResults(IUnitsOfMeasure su)
        {
            return new List<Tuple<string, double, string>>
            {
                Tuple.Create("Vapor Mass Flow", VaporMassFlow, su.massflow),
                Tuple.Create("Liquid Mass Flow", LiquidMassFlow, su.massflow),
            };
        }

    }

}
