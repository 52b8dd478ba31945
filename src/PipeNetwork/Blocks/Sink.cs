using System.Collections.Generic;
using System.Linq;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// Where the network leaves into a flowsheet stream on one of the unit operation's outlet
    /// ports. One inlet port, joined to a node.
    /// </summary>
    public class Sink : BoundaryBlock
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Sink;

        protected override string IconName => "network-sink.png";

        protected override int InletPorts => 1;

        protected override int OutletPorts => 0;

        public override string Description => "Network Sink";

        public override string GetDisplayName()
        {
            return "Sink";
        }

        protected override IEnumerable<IGraphicObject> GetPortStreams()
        {
            return Owner.GraphicObject.OutputConnectors.Where(c => c.IsAttached).Select(c => c.AttachedConnector.AttachedTo);
        }

    }

}
