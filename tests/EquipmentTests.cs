/*
 * Solves small networks built around one piece of equipment: a compressor between two pipes, a
 * valve, a pump, a separator and a bridge, plus a pipe that takes the unit operation's default
 * thermal profile. Each test checks that the sinks meet their specs and that the reported pressure
 * changes, flows, compositions and temperatures balance against the feed and product streams.
 */
using System.Linq;
using WELNOLIO.Interfaces;
using WELNOLIO.SharedClasses.SystemsOfUnits;
using WELNOLIO.Thermodynamics.Streams;
using WELNOLIO.UnitOperations.PipeNetwork.Blocks;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.UnitOperations.UnitOperations.Auxiliary.Pipe;
using Xunit;
using HostCompressor = WELNOLIO.UnitOperations.UnitOperations.Compressor;

namespace PipeNetwork.Tests
{
    public class EquipmentTests
    {
        /// <summary>A feed and a product on port 0 and a chain between a source and a sink.</summary>
        static (Rig rig, MaterialStream feed, MaterialStream product, System.Collections.Generic.List<ISimulationObject> objs) Chain(double methane, double water, BoundarySpecification sourceSpec, double sinkPressure, params string[] keys)
        {
            var rig = new Rig();
            var feed = rig.Stream("FEED", true, 0, 300, 5e5, methane, water);
            var product = rig.Stream("PRODUCT", false, 0, 300, 1e5, 0, 0);
            var objs = rig.Chain(new[] { "Source" }.Concat(keys).Concat(new[] { "Sink" }).ToArray());
            var so = (Source)objs[0];
            var si = (Sink)objs.Last();
            so.AssociatedMaterialStream = "FEED";
            so.BoundarySpec = sourceSpec;
            so.PressureSpec = 5e5;
            so.MassFlowSpec = methane + water;
            si.AssociatedMaterialStream = "PRODUCT";
            si.PressureSpec = sinkPressure;
            return (rig, feed, product, objs);
        }

        [Theory]
        [InlineData(HostCompressor.CalculationMode.DeltaP)]
        [InlineData(HostCompressor.CalculationMode.OutletPressure)]
        public void ACompressorBetweenTwoPipesSolvesToTheSinkPressure(HostCompressor.CalculationMode mode)
        {
            // Indices: 0 source, 1 node, 2 pipe, 3 node, 4 compressor, 5 node, 6 pipe, 7 node, 8
            // sink.
            var (rig, feed, product, objs) = Chain(1, 0, BoundarySpecification.Pressure, 6e5, "Node", "Pipe Segment", "Node", "Compressor", "Node", "Pipe Segment", "Node");
            var comp = (Compressor)objs[4];
            comp.BaseUnitOperation.CalcMode = mode;
            // Both the rise and the outlet pressure are set, so only the mode decides which one
            // the compressor uses.
            comp.BaseUnitOperation.DeltaP = 2e5;
            comp.BaseUnitOperation.POut = 6.5e5;
            rig.Uo.Calculate();
            double drops = objs.OfType<Pipe>().Sum(p => (double)p.GetPropertyValue("Pressure Drop"));
            double rise = (double)comp.GetPropertyValue("Pressure Increase");
            Assert.Equal(6e5, product.GetPressure(), 6e5 * 0.01);
            // Pressure balance along the chain: the product's pressure is the feed's plus the
            // compressor's rise less both pipe drops.
            Assert.Equal(product.GetPressure(), feed.GetPressure() + rise - drops, 1e-3);
            // In outlet pressure mode the compressor's inlet is at the feed's pressure less the
            // first pipe's drop, and adding the rise must give the 6.5e5 set as POut.
            if (mode == HostCompressor.CalculationMode.OutletPressure) Assert.Equal(6.5e5, feed.GetPressure() - (double)objs[2].GetPropertyValue("Pressure Drop") + rise, 1e-3);
            else Assert.Equal(2e5, rise, 1e-6);
            Assert.True((double)comp.GetPropertyValue("Power Required") > 0);
            Assert.Equal(feed.GetMassFlow(), (double)comp.GetPropertyValue("Mass Flow"), 9);
            // Read in a unit system with pressure in bar, the value must be the Pa value divided
            // by 1e5; for example, 5.5e5 Pa reads 5.5.
            Assert.Equal(comp.AveragePressure / 1e5, (double)comp.GetPropertyValue("Average Pressure", new SI { pressure = "bar" }), 9);
            Assert.Equal("bar", comp.GetPropertyUnit("Outlet Pressure", new SI { pressure = "bar" }));
        }

        [Theory]
        [InlineData("Valve", 1.0, 0.0, 3.5e5)]
        [InlineData("Pump", 0.0, 2.0, 6.5e5)]
        public void AValveOrPumpNetworkMeetsTheSinkSpecWithTheReportedPressureChange(string key, double methane, double water, double sinkPressure)
        {
            // The source fixes only the mass flow, so the solve finds the feed pressure: the valve
            // with a 1e5 drop and a 3.5e5 sink needs 4.5e5, and the pump with a 2e5 rise and a
            // 6.5e5 sink needs 4.5e5 too.
            var (rig, feed, product, objs) = Chain(methane, water, BoundarySpecification.MassFlow, sinkPressure, "Node", key, "Node");
            if (objs[2] is Valve v) v.BaseUnitOperation.DeltaP = 1e5;
            if (objs[2] is Pump p) p.BaseUnitOperation.DeltaP = 2e5;
            rig.Uo.Calculate();
            var change = (double)objs[2].GetPropertyValue(key == "Valve" ? "Pressure Drop" : "Pressure Increase");
            Assert.Equal(sinkPressure, product.GetPressure(), sinkPressure * 0.01);
            Assert.Equal(product.GetPressure(), feed.GetPressure() + (key == "Valve" ? -change : change), 1e-3);
            // The source's mass flow spec reaches the product unchanged.
            Assert.Equal(methane + water, product.GetMassFlow(), 9);
            if (key == "Pump") Assert.True((double)objs[2].GetPropertyValue("Power Required") > 0);
        }

        [Fact]
        public void ASeparatorSendsTheVapourToOutletOneAndTheLiquidToOutletTwo()
        {
            // The first sink, on port 0, takes the vapour; the feed is 0.5 of methane and 1.0 of
            // water.
            var (rig, feed, vapour, objs) = Chain(0.5, 1.0, BoundarySpecification.PressureAndMassFlow, 5e5, "Node", "Separator", "Node");
            var liquid = rig.Stream("LIQUID", false, 1, 300, 1e5, 0, 0);
            var more = rig.Chain("Node", "Sink");
            // Links the separator's second outlet, port 1, to a new node and sink that fill the
            // liquid stream; that sink has no spec of its own.
            rig.Link(objs[2], 1, more[0], 0);
            ((Sink)more[1]).AssociatedMaterialStream = "LIQUID";
            ((Sink)more[1]).BoundarySpec = BoundarySpecification.None;
            rig.Uo.Calculate();
            var v = vapour.GetPhase("Overall").Compounds;
            var l = liquid.GetPhase("Overall").Compounds;
            // All of the methane reaches the vapour outlet and all of the water reaches the liquid
            // one, both at the feed temperature.
            Assert.Equal(0.5, v["Methane"].MassFlow.Value, 9);
            Assert.Equal(0.0, v["Water"].MassFlow.Value, 9);
            Assert.Equal(1.0, l["Water"].MassFlow.Value, 9);
            Assert.Equal(0.0, l["Methane"].MassFlow.Value, 9);
            Assert.Equal(feed.GetTemperature(), vapour.GetTemperature(), 6);
            Assert.Equal(feed.GetTemperature(), liquid.GetTemperature(), 6);
        }

        [Fact]
        public void ABridgePassesTheStreamUnchanged()
        {
            var (rig, feed, product, objs) = Chain(1, 0, BoundarySpecification.Pressure, 5e5, "Node", "Bridge", "Node");
            ((Sink)objs.Last()).BoundarySpec = BoundarySpecification.MassFlow;
            ((Sink)objs.Last()).MassFlowSpec = 0.8;
            rig.Uo.Calculate();
            Assert.Equal(0.8, product.GetMassFlow(), 0.8 * 0.01);
            Assert.Equal(feed.GetMassFlow(), product.GetMassFlow(), 9);
            Assert.Equal(feed.GetPressure(), product.GetPressure(), 6);
            Assert.Equal(feed.GetTemperature(), product.GetTemperature(), 6);
        }

        [Fact]
        public void APipeTakesTheUnitOperationsDefaultThermalProfile()
        {
            var (rig, feed, product, objs) = Chain(1, 0, BoundarySpecification.Pressure, 4e5, "Node", "Pipe Segment", "Node");
            // The thermal profile is set only on the unit operation; the pipe block picks it up,
            // along with the default pressure tolerance of 1 Pa, when the network is solved.
            rig.Uo.GlobalPipeThermalProperties.Type = ThermalProfileType.Ambient_Temperature_and_HTC;
            rig.Uo.GlobalPipeThermalProperties.AmbientTemperature = 250;
            rig.Uo.GlobalPipeThermalProperties.HeatTransferCoefficient = 50;
            rig.Uo.PipeDefaultPressureTolerance = 1;
            rig.Uo.Calculate();
            // With the ambient at 250 K the 300 K feed cools but never reaches the ambient: in the
            // stub pipe T2 = 250 + 50 exp(-UA/(m cp)), which stays above 250.
            Assert.InRange(product.GetTemperature(), 250.5, 299);
            Assert.Equal(1, ((Pipe)objs[2]).BaseUnitOperation.TolP);
        }
    }
}
