/*
 * Solves whole networks through the unit operation's Calculate and checks the results against the
 * streams. The cases are a single pipe chain, a tee feeding two pipes, each solver, wrong spec
 * counts, a failed solve that must leave the network and streams as they were, the subscription
 * check, XML and JSON clones, a sample network file, and the two orderings of objects for
 * calculation, including a ring. Most tests start from PipeChain, which ties a feed stream to a
 * source and a product stream to a sink.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using WELNOLIO.Thermodynamics.Streams;
using WELNOLIO.UnitOperations;
using WELNOLIO.UnitOperations.PipeNetwork.Blocks;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using Xunit;

namespace PipeNetwork.Tests
{
    public class NetworkTests
    {
        /// <summary>Source (5 bar) -> node -> pipe -> node -> sink, methane fed at 1 kg/s as the first guess.</summary>
        internal static (Rig rig, MaterialStream feed, MaterialStream product, Source so, Sink si) PipeChain(double sinkPressure)
        {
            var rig = new Rig();
            var feed = rig.Stream("FEED", true, 0, 300, 5e5, 1.0, 0);
            var product = rig.Stream("PRODUCT", false, 0, 300, 1e5, 0, 0);
            var objs = rig.Chain("Source", "Node", "Pipe Segment", "Node", "Sink");
            var so = (Source)objs[0];
            var si = (Sink)objs[4];
            so.AssociatedMaterialStream = "FEED";
            so.PressureSpec = 5e5;
            si.AssociatedMaterialStream = "PRODUCT";
            si.PressureSpec = sinkPressure;
            return (rig, feed, product, so, si);
        }

        /// <summary>
        /// Serialises a stream's saved data to a string, so a test can compare the stream before
        /// and after a call.
        /// </summary>
        static string Xml(MaterialStream ms) => new XElement("S", ms.SaveData()).ToString();

        [Fact]
        public void PipeChainSolvesToTheFlowWhosePipeDropMeetsTheSinkSpec()
        {
            // A 4e5 sink under the 5e5 feed leaves a drop of 1e5 for the pipe to take.
            var (rig, feed, product, _, _) = PipeChain(4.0e5);
            rig.Uo.Calculate();
            var flow = feed.GetMassFlow();
            Assert.Equal(4.0e5, product.GetPressure(), 4.0e5 * 0.01);
            Assert.Equal(flow, product.GetMassFlow(), 9);
            // Starting from the 1 kg/s guess, the solve must find that a 1e5 drop needs more than
            // 1.2 kg/s through the pipe.
            Assert.True(flow > 1.2, $"flow {flow}");
            // The host pipe's own calculation at the solved flow gives the product's pressure.
            var outlet = new MaterialStream();
            // The stub pipe reads only the inlet and the outlet, so no energy stream is needed.
            new WELNOLIO.UnitOperations.UnitOperations.Pipe().Calculate(new object[] { feed, outlet, null });
            Assert.Equal(product.GetPressure(), outlet.GetPressure(), 1.0);
            rig.Uo.Calculated = true;
            Assert.Equal("Solved", rig.Uo.GetPropertyValue("Status"));
            foreach (var p in new[] { "Mass Balance Residual", "Pressure Balance Residual", "Energy Balance Residual" })
                Assert.True((double)rig.Uo.GetPropertyValue(p) < rig.Uo.SolverRelativeErrorTolerance, p);
            // InitializeStreams is off after the solve, and the second Calculate must land within
            // 2% of the same flow.
            Assert.False(rig.Uo.InitializeStreams);
            rig.Uo.Calculate();
            Assert.Equal(flow, feed.GetMassFlow(), flow * 0.02);
            var lower = PipeChain(4.6e5);
            lower.rig.Uo.Calculate();
            // At a 4.6e5 sink the drop falls from 1e5 to 0.4e5. Since the pipe's drop grows about
            // as the square of the mass flow, the flow falls to roughly the square root of 0.4,
            // about 0.63 of the first, under the asserted 0.8.
            Assert.True(lower.feed.GetMassFlow() < 0.8 * flow);
            // A source with no spec takes its pressure and flow from the solve. The product still
            // holds an earlier 4 kg/s, so the flow and pressure variables scale differently.
            var free = PipeChain(4.0e5);
            free.so.BoundarySpec = BoundarySpecification.None;
            free.si.BoundarySpec = BoundarySpecification.PressureAndMassFlow;
            free.si.MassFlowSpec = 1.5;
            free.product.GetPhase("Overall").Compounds["Methane"].MassFlow = 4.0;
            free.product.Calculate();
            free.rig.Uo.Calculate();
            Assert.Equal(5.0e5, free.feed.GetPressure(), 5.0e5 * 0.02);
            Assert.Equal(1.5, free.product.GetMassFlow(), 1.5 * 0.01);
            Assert.Equal(4.0e5, free.product.GetPressure(), 4.0e5 * 0.01);
        }

        [Fact]
        public void ANodeSplitsTheFlowBetweenTwoPipesSoThatBothSinksMeetTheirSpecs()
        {
            var rig = new Rig();
            // Methane at 0.6 and water at 0.4 give a methane mass fraction of 0.6, which is
            // checked on both outlets.
            var feed = rig.Stream("FEED", true, 0, 300, 5e5, 0.6, 0.4);
            var pa = rig.Stream("PA", false, 0, 300, 1e5, 0, 0);
            var pb = rig.Stream("PB", false, 1, 300, 1e5, 0, 0);
            var a = rig.Chain("Source", "Node", "Pipe Segment", "Node", "Sink");
            var b = rig.Chain("Pipe Segment", "Node", "Sink");
            // The first node's second outlet, port 1, feeds branch b, which makes that node the
            // tee.
            rig.Link(a[1], 1, b[0], 0);
            ((Source)a[0]).AssociatedMaterialStream = "FEED";
            ((Source)a[0]).PressureSpec = 5e5;
            ((Sink)a[4]).AssociatedMaterialStream = "PA";
            ((Sink)b[2]).AssociatedMaterialStream = "PB";
            ((Sink)a[4]).PressureSpec = ((Sink)b[2]).PressureSpec = 4.6e5;
            ((Pipe)b[0]).BaseUnitOperation.Diameter = 0.08;
            // Both sinks at 4.6e5 leave the same 0.4e5 drop over each branch, so the narrower 0.08
            // pipe of branch b carries less of the flow.
            rig.Uo.Calculate();
            Assert.Equal(4.6e5, pa.GetPressure(), 4.6e5 * 0.01);
            Assert.Equal(4.6e5, pb.GetPressure(), 4.6e5 * 0.01);
            Assert.True(pa.GetMassFlow() > pb.GetMassFlow());
            // The tee loses no mass: the two products add up to the feed within 1%.
            Assert.Equal(feed.GetMassFlow(), pa.GetMassFlow() + pb.GetMassFlow(), feed.GetMassFlow() * 0.01);
            // A tee does not separate: each outlet keeps the feed's composition and temperature.
            foreach (var p in new[] { pa, pb })
            {
                Assert.Equal(0.6, p.GetPhase("Overall").Compounds["Methane"].MassFraction.Value, 3);
                Assert.Equal(300, p.GetTemperature(), 1);
            }
        }

        [Theory]
        [InlineData(NetworkSolver.Simplex)]
        [InlineData(NetworkSolver.IPOPT)]
        [InlineData(NetworkSolver.NewtonFull)]
        [InlineData(NetworkSolver.NewtonSimplified)]
        public void EachSolverSolvesThePipeChain(NetworkSolver solver)
        {
            var (rig, _, product, _, _) = PipeChain(4.0e5);
            // Only the solver changes, and every solver must reach the same 4e5 product.
            rig.Uo.Solver = solver;
            rig.Uo.Calculate();
            Assert.Equal(4.0e5, product.GetPressure(), 4.0e5 * 0.01);
        }

        [Theory]
        [InlineData(BoundarySpecification.PressureAndMassFlow, "overspecified")]
        [InlineData(BoundarySpecification.None, "underspecified")]
        public void AWrongSpecCountStopsBeforeAnyStreamChanges(BoundarySpecification spec, string message)
        {
            var (rig, feed, product, so, _) = PipeChain(4.0e5);
            // With the sink's pressure, a source fixing both pressure and flow gives one spec too
            // many, and one fixing nothing gives one too few; either must throw before the solve
            // writes to the feed or product, whose saved data must stay unchanged.
            so.BoundarySpec = spec;
            string f0 = Xml(feed), p0 = Xml(product);
            Assert.Contains(message, Assert.Throws<Exception>(() => rig.Uo.Calculate()).Message);
            Assert.Equal(f0, Xml(feed));
            Assert.Equal(p0, Xml(product));
        }

        [Fact]
        public void AFailedSolveRestoresTheNetworkAndFeedAndRethrowsTheNodeMessage()
        {
            var (rig, feed, _, so, _) = PipeChain(4.0e5);
            // Adds a second feed and source, then links them to port 1 of the node fed by the
            // first source, so that node has two inlets and the solve fails with that node's
            // message.
            rig.Stream("FEED2", true, 1, 300, 5e5, 1.0, 0);
            var so2 = rig.Add<Source>("Source");
            so2.AssociatedMaterialStream = "FEED2";
            so2.PressureSpec = 5e5;
            rig.Link(so2, 0, rig.Uo.NetworkObjects.Values.OfType<Node>().First(n => n.IsConnectedToSource()), 1);
            // Saved before Calculate so the restored network can be compared with it.
            var before = new XElement("N", rig.Uo.SaveData()).ToString();
            var f0 = Xml(feed);
            var ex = Assert.Throws<Exception>(() => rig.Uo.Calculate());
            Assert.Contains("must have the source as the single inlet object", ex.Message);
            Assert.Equal(before, new XElement("N", rig.Uo.SaveData()).ToString());
            // The five chain objects plus the second source; the failed solve neither adds nor
            // drops any.
            Assert.Equal(6, rig.Uo.NetworkObjects.Count);
            Assert.Equal(f0, Xml(feed));
        }

        [Fact]
        public void UnpaidCalculateSaveAndCloneStopAtTheSubscriptionCheck()
        {
            var (rig, _, _, _, _) = PipeChain(4.0e5);
            // At access level 0, calculating, saving and cloning each throw an exception whose
            // message mentions the subscription.
            WELNOLIO.Support.Initialization.SetAccessLevel(0);
            foreach (var act in new Action[] { () => rig.Uo.Calculate(), () => rig.Uo.SaveData(), () => rig.Uo.CloneXML() })
                Assert.Contains("subscription", Assert.Throws<Exception>(act).Message);
        }

        [Fact]
        public void CloneXmlKeepsObjectsSpecsConnectionsAndNodeStreamsAndCloneJsonKeepsObjectsAndSettings()
        {
            var (rig, _, _, _, _) = PipeChain(4.0e5);
            // A length of 150 instead of the default 100 shows that the wrapped pipe's settings
            // travel with the clone.
            rig.Uo.NetworkObjects.Values.OfType<Pipe>().Single().BaseUnitOperation.Length = 150;
            rig.Uo.Calculate();
            var clone = (PipeNetworkUnitOperation)rig.Uo.CloneXML();
            Assert.Equal(rig.Uo.NetworkObjects.Keys.OrderBy(k => k), clone.NetworkObjects.Keys.OrderBy(k => k));
            foreach (var obj in rig.Uo.NetworkObjects.Values)
            {
                var copy = clone.NetworkObjects[obj.Name];
                Assert.Equal(obj.GetType(), copy.GetType());
                // Each copied block must point back to the clone as its owner, not to the network
                // it was copied from.
                Assert.Same(clone, ((INetworkObject)copy).Owner);
                // Every setting, the wrapped pipe's included, and every node stream.
                Assert.Equal(new XElement("O", obj.SaveData()).ToString(), new XElement("O", copy.SaveData()).ToString());
                Assert.Equal(Links(obj), Links(copy));
            }
            // The JSON clone keeps the solver settings, the network objects and their settings.
            rig.Uo.Solver = NetworkSolver.IPOPT;
            // Added after the solve; its POut of 7e5 must survive both its own JSON clone and the
            // network's.
            var comp = rig.Add<Compressor>("Compressor");
            comp.BaseUnitOperation.POut = 7e5;
            Assert.Equal(7e5, ((Compressor)comp.CloneJSON()).BaseUnitOperation.POut);
            var json = (PipeNetworkUnitOperation)rig.Uo.CloneJSON();
            Assert.Equal(NetworkSolver.IPOPT, json.Solver);
            Assert.Equal(rig.Uo.NetworkObjects.Select(p => (p.Key, p.Value.GetType())), json.NetworkObjects.Select(p => (p.Key, p.Value.GetType())));
            Assert.Equal(150, ((Pipe)json.NetworkObjects.Values.Single(o => o is Pipe)).BaseUnitOperation.Length);
            Assert.Equal(7e5, ((Compressor)json.NetworkObjects[comp.Name]).BaseUnitOperation.POut);
            var data = rig.Uo.SaveData();
            // Replacing the first saved network object's type with a type that is not a network
            // object makes loading fail.
            data.Single(x => x.Name == "NetworkObjects").Elements().First().Element("Type").Value = "System.String";
            Assert.Contains("Invalid network object type", Assert.Throws<Exception>(() => new PipeNetworkUnitOperation().LoadData(data)).Message);
        }

        /// <summary>
        /// Lists an object's attached connectors, inputs then outputs, as from:index&gt;to:index
        /// joined by semicolons, so connections can be compared by name between the original and
        /// the clone.
        /// </summary>
        static string Links(WELNOLIO.Interfaces.ISimulationObject obj) => string.Join(";", obj.GraphicObject.InputConnectors.Concat(obj.GraphicObject.OutputConnectors).Where(c => c.IsAttached)
            .Select(c => $"{c.AttachedConnector.AttachedFrom.Name}:{c.AttachedConnector.AttachedFromConnectorIndex}>{c.AttachedConnector.AttachedTo.Name}:{c.AttachedConnector.AttachedToConnectorIndex}"));

        [Fact]
        public void TheShippedSampleNetworkLoadsAndSolves()
        {
            var rig = new Rig();
            var feed = rig.Stream("FEED", true, 0, 300, 5e5, 1.0, 0);
            var product = rig.Stream("PRODUCT", false, 0, 300, 1e5, 0, 0);
            // The sample file sits under example, four folders above the tests' output folder.
            var file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/network.xml");
            rig.Uo.LoadData(XDocument.Load(file).Root.Elements().ToList());
            // The tags list in the order of the network's object dictionary, as one chain from
            // source to sink.
            Assert.Equal("Source 1>Node 1>Pipe Segment 1>Node 2>Compressor 1>Node 3>Sink 1", string.Join(">", rig.Uo.NetworkObjects.Values.Select(o => o.GraphicObject.Tag)));
            // The source has one connection, from its port 0 to port 0 of the object named N1.
            Assert.Equal("SRC:0>N1:0", Links(rig.Uo.NetworkObjects["SRC"]));
            rig.Uo.Calculate();
            // The product must reach 5.5e5, above the 5e5 feed, within 1%.
            Assert.Equal(5.5e5, product.GetPressure(), 5.5e5 * 0.01);
            Assert.Equal(feed.GetMassFlow(), product.GetMassFlow(), 9);
        }

        [Fact]
        public async Task BothOrderingsListAChainUpstreamFirstWithoutSourcesAndSinksAndEndOnARing()
        {
            var (rig, _, _, _, _) = PipeChain(4.0e5);
            // Expected order: the chain's node, pipe and node in dictionary order, with the source
            // and sink left out.
            var expected = rig.Uo.NetworkObjects.Values.Where(o => !(o is Source || o is Sink)).Select(o => o.GraphicObject.Tag).ToList();
            Assert.Equal(expected, rig.Uo.OrderObjectsForCalculation().Select(o => o.GraphicObject.Tag));
            Assert.Equal(expected, rig.Uo.OrderObjectsForCalculation0().Select(o => o.GraphicObject.Tag));
            // A ring main whose recycle takes the first ports of both of its nodes: both walks end
            // and list every object of it.
            var ring = new Rig();
            // a is a source, node and pipe; b is a node, pipe, node and pipe; c is a pipe, node
            // and sink: ten objects, eight without the source and sink.
            var a = ring.Chain("Source", "Node", "Pipe Segment");
            var b = ring.Chain("Node", "Pipe Segment", "Node", "Pipe Segment");
            var c = ring.Chain("Pipe Segment", "Node", "Sink");
            // a's pipe enters b's first node on port 1, b's last pipe returns to port 0 of that
            // same node to close the ring, and b's second node leaves on port 1 into c.
            ring.Link(a[2], 0, b[0], 1);
            ring.Link(b[3], 0, b[0], 0);
            ring.Link(b[2], 1, c[0], 0);
            // Both walks run on a pool thread. If they have not finished within 10 seconds,
            // WhenAny returns the delay and Assert.Same fails, so a walk that loops round the ring
            // fails the test instead of waiting forever.
            var walks = Task.Run(() => (ring.Uo.OrderObjectsForCalculation(), ring.Uo.OrderObjectsForCalculation0()));
            Assert.Same(walks, await Task.WhenAny(walks, Task.Delay(10000)));
            var (forward, backward) = await walks;
            // Each walk must list all eight objects, each at least once.
            Assert.Equal(8, forward.Distinct().Count());
            Assert.Equal(8, backward.Distinct().Count());
        }
    }
}
