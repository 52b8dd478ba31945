using System.Collections.Generic;
using System.Linq;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Interfaces;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// Where a flowsheet stream on one of the unit operation's inlet ports enters the network.
    /// One outlet port, joined to a node.
    /// </summary>
    public class Source : BoundaryBlock
    {
        public override NetworkObjectType NetworkObjType => NetworkObjectType.Source;

        protected override string IconName => "network-source.png";

        protected override int InletPorts => 0;

        protected override int OutletPorts => 1;

        public override string Description => "Network Source";

        public override string GetDisplayName()
        {
            return "Source";
        }

        protected override IEnumerable<IGraphicObject> GetPortStreams()
        {
            return Owner.GraphicObject.InputConnectors.Where(c => c.IsAttached).Select(c => c.AttachedConnector.AttachedFrom);
        }

    }

}
