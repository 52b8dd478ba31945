using System.Collections.Generic;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// A valve: the wrapped host valve lowers the pressure by a drop or to an outlet pressure.
    /// </summary>
    public class Valve : WrappedBlock<UnitOperations.Valve>
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Valve;

        protected override string IconName => "network-valve.png";

        public override string Description => "Network Valve";

        public override string GetDisplayName()
        {
            return "Valve";
        }

        protected override void PopulateSettings(Eto.Forms.DynamicLayout layout, IUnitsOfMeasure su, string nf)
        {
            // The list follows the order of the valve's CalculationMode.
            UI.Shared.Common.CreateAndAddDropDownRow(layout, "Calculation Mode", new List<string>() { "Pressure Drop", "Outlet Pressure" }, (int)BaseUnitOperation.CalcMode, (arg3, ev) =>
            {
                BaseUnitOperation.CalcMode = (UnitOperations.Valve.CalculationMode)arg3.SelectedIndex;
            });
            AddValueRow(layout, nf, "Pressure Drop", su.deltaP, BaseUnitOperation.DeltaP, v => BaseUnitOperation.DeltaP = v);
            AddValueRow(layout, nf, "Outlet Pressure", su.pressure, BaseUnitOperation.OutletPressure, v => BaseUnitOperation.OutletPressure = v);
        }

    }

}
