using System.Collections.Generic;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// A pump: the wrapped host pump raises the pressure by a rise or to an outlet pressure, with
    /// an efficiency, and reports its power.
    /// </summary>
    public class Pump : WrappedBlock<UnitOperations.Pump>
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Pump;

        protected override string IconName => "network-pump.png";

        public override string Description => "Network Pump";

        public override string GetDisplayName()
        {
            return "Pump";
        }

        protected override void PopulateSettings(Eto.Forms.DynamicLayout layout, IUnitsOfMeasure su, string nf)
        {
            // The list follows the order of the pump's CalculationMode.
            UI.Shared.Common.CreateAndAddDropDownRow(layout, "Calculation Mode", new List<string>() { "Pressure Increase", "Outlet Pressure" }, (int)BaseUnitOperation.CalcMode, (arg3, ev) =>
            {
                BaseUnitOperation.CalcMode = (UnitOperations.Pump.CalculationMode)arg3.SelectedIndex;
            });
            AddValueRow(layout, nf, "Pressure Increase", su.deltaP, BaseUnitOperation.DeltaP, v => BaseUnitOperation.DeltaP = v);
            AddValueRow(layout, nf, "Outlet Pressure", su.pressure, BaseUnitOperation.Pout, v => BaseUnitOperation.Pout = v);
            AddValueRow(layout, nf, "Efficiency (%)", "", BaseUnitOperation.Efficiency, v => BaseUnitOperation.Efficiency = v);
        }

    }

}
