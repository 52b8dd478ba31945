/*
 * Runs a host pipe segment between two network nodes through the shared wrapped-block calculation.
 * Before each calculation it copies the owner's pipe-wide settings onto the wrapped pipe. The
 * editor exposes only the segment's geometry.
 */
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// A pipe segment. The wrapped host pipe takes the unit operation's pipe defaults (pressure
    /// drop model, tolerances, iteration limits, the Joule-Thomson flag and the thermal profile)
    /// on every calculation.
    /// </summary>
    public class Pipe : WrappedBlock<UnitOperations.Pipe>
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Pipe;

        protected override string IconName => "network-pipe.png";

        public override string Description => "Network Pipe Segment";

        public override string GetDisplayName()
        {
            return "Pipe Segment";
        }

        public override void Calculate(object args = null)
        {
            // These assignments run on every calculation, so the owner's values replace whatever
            // the wrapped pipe held for these settings.
            BaseUnitOperation.SelectedFlowPackage = Owner.PipeDefaultPressureDropCorrelation;
            BaseUnitOperation.TolP = Owner.PipeDefaultPressureTolerance;
            BaseUnitOperation.TolT = Owner.PipeDefaultTemperatureTolerance;
            BaseUnitOperation.MaxPressureIterations = Owner.PipeDefaultMaxPressureIterations;
            BaseUnitOperation.MaxTemperatureIterations = Owner.PipeDefaultMaxTemperatureIterations;
            BaseUnitOperation.IncludeJTEffect = Owner.PipeDefaultIncludeEmulsionEffect;
            BaseUnitOperation.ThermalProfile = Owner.GlobalPipeThermalProperties;
            // The base method then runs the wrapped pipe from the upstream node's outlet stream
            // into the downstream node's inlet stream.
            base.Calculate(args);
        }

        protected override void PopulateSettings(Eto.Forms.DynamicLayout layout, IUnitsOfMeasure su, string nf)
        {
            // The geometry is edited in the distance unit and stored in SI on the wrapped pipe.
            // Calculate never overwrites it, so each segment keeps its own length, diameter,
            // roughness and elevation.
            AddValueRow(layout, nf, "Length", su.distance, BaseUnitOperation.Length, v => BaseUnitOperation.Length = v);
            AddValueRow(layout, nf, "Internal Diameter", su.distance, BaseUnitOperation.Diameter, v => BaseUnitOperation.Diameter = v);
            AddValueRow(layout, nf, "Roughness", su.distance, BaseUnitOperation.Roughness, v => BaseUnitOperation.Roughness = v);
            AddValueRow(layout, nf, "Elevation", su.distance, BaseUnitOperation.Elevation, v => BaseUnitOperation.Elevation = v);
        }

    }

}
