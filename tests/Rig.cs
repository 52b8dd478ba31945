/*
 * Builds a test fixture: a flowsheet holding one pipe network unit operation with two compounds,
 * plus helpers that attach feed and product streams to its ports and that place and wire blocks on
 * the unit operation's internal diagram. The constructor has to finish before any helper runs,
 * because the helpers connect to the unit operation's graphic object. The assembly attribute runs
 * tests one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using WELNOLIO.Drawing.SkiaSharp;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces2;
using WELNOLIO.SharedClasses;
using WELNOLIO.Support;
using WELNOLIO.Thermodynamics.PropertyPackages;
using WELNOLIO.Thermodynamics.Streams;
using WELNOLIO.UnitOperations;
using WELNOLIO.UnitOperations.PipeNetwork.Diagram;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PipeNetwork.Tests
{
    /// <summary>A stand-in flowsheet holding the unit operation, its streams and a network built as the designer builds it.</summary>
    public class Rig
    {
        public Flowsheet Fs = new Flowsheet();
        public PropertyPackage Pp = new PropertyPackage();
        public PipeNetworkUnitOperation Uo;
        /// <summary>
        /// Used only to attach flowsheet streams to the unit operation; blocks inside the network
        /// are wired on Uo.DiagramSurface instead.
        /// </summary>
        readonly GraphicsSurface flowsheetSurface = new GraphicsSurface();

        public Rig(int accessLevel = 2)
        {
            // This is a static call, so the level applies to every test in the run.
            Initialization.SetAccessLevel(accessLevel);
            // Streams set mass flows by these compound names, so both compounds must be added
            // first.
            Pp.AddCompound("Methane", 16.04, 2220, 111.7, 422);
            Pp.AddCompound("Water", 18.015, 4180, 373.15, 1000);
            Uo = (PipeNetworkUnitOperation)((IExternalUnitOperation)new PipeNetworkUnitOperation()).ReturnInstance(typeof(PipeNetworkUnitOperation).FullName);
            Uo.Name = "PNET";
            Uo.PropertyPackage = Pp;
            Fs.AddObject(Uo);
            Uo.GraphicObject = new ExternalUnitOperationGraphic { Name = "PNET", Tag = "PNET-1", Owner = Uo, Width = 100, Height = 100 };
            // Stream connects to ports on these connectors, so they must exist before any Stream
            // call.
            Uo.GraphicObject.CreateConnectors(0, 0);
        }

        /// <summary>A flowsheet stream on inlet (feed) or outlet port `port` of the unit operation.</summary>
        public MaterialStream Stream(string name, bool feed, int port, double T, double P, double methane, double water)
        {
            var ms = new MaterialStream { Name = name, PropertyPackage = Pp };
            var g = new GraphicObject { Name = name, Tag = name, Owner = ms };
            g.CreateConnectors(1, 1);
            ms.GraphicObject = g;
            ms.GetPhase("Overall").Compounds["Methane"].MassFlow = methane;
            ms.GetPhase("Overall").Compounds["Water"].MassFlow = water;
            ms.SetTemperature(T);
            ms.SetPressure(P);
            // Component flows, temperature and pressure are all set first, so Calculate works on
            // the complete state.
            ms.Calculate();
            Fs.AddObject(ms);
            // A feed goes from the stream's port 0 to the given inlet port; a product goes from
            // the given outlet port to the stream's port 0.
            if (feed) flowsheetSurface.ConnectObject(g, Uo.GraphicObject, 0, port);
            else flowsheetSurface.ConnectObject(Uo.GraphicObject, g, port, 0);
            return ms;
        }

        /// <summary>
        /// The cast throws if the block created for the key is not a T.
        /// </summary>
        public T Add<T>(string key) => (T)DiagramControl.AddObject(Uo, key, 0, 0);

        public void Link(ISimulationObject from, int fromPort, ISimulationObject to, int toPort) =>
            DiagramControl.ConnectObject(Uo, Uo.DiagramSurface, (GraphicObject)from.GraphicObject, (GraphicObject)to.GraphicObject, fromPort, toPort);

        /// <summary>Adds the blocks named by the keys and joins each outlet port 0 to the next one's inlet port 0.</summary>
        public List<ISimulationObject> Chain(params string[] keys)
        {
            var objs = keys.Select(k => Add<ISimulationObject>(k)).ToList();
            // Chain("a","b","c") links a to b and b to c; a single key gives no links.
            for (int i = 1; i < objs.Count; i++) Link(objs[i - 1], 0, objs[i], 0);
            return objs;
        }
    }
}
