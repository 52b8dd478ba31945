/*
 * Adds one drop-down row per port of a block to the container: all inlet rows first, then all
 * outlet rows. Each row offers an empty entry, then every opposite-direction port of the other
 * graphics in the network, shown as "Tag, port name". A pick changes the diagram at once: the
 * block's port is disconnected, and unless the empty entry was chosen, the chosen port is freed
 * too and the two are joined, with the outlet side always passed as the "from" end.
 */
using System.Linq;
using Eto.Forms;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.Interfaces;
using WELNOLIO.UI.Shared;

namespace WELNOLIO.UnitOperations.PipeNetwork.Editors
{
    /// <summary>
    /// Picks, for each port of a block, the port of another block that it is joined to.
    /// </summary>
    public class ConnectionsEditor
    {
        public ConnectionsEditor(ISimulationObject obj, PipeNetworkUnitOperation owner, DynamicLayout container)
        {
            var go = obj.GraphicObject;
            var surface = owner.DiagramSurface;

            // An inlet port lists the other blocks' outlet ports, an outlet port their inlet ports.
            void AddPorts(bool inlet)
            {
                var ports = inlet ? go.InputConnectors : go.OutputConnectors;
                // Flat list of the other graphics' opposite ports, each with its graphic g, port c
                // and index j within that graphic's own list. For example, A with two outlets and
                // B with one give A/0, A/1, B/0, so drop-down entry 2 maps to others[1].
                var others = owner.NetworkGraphicObjects.Values.Where(g => g != go)
                    .SelectMany(g => (inlet ? g.OutputConnectors : g.InputConnectors).Select((c, j) => new { g, c, j })).ToList();
                for (int i = 0; i < ports.Count; i++)
                {
                    var port = ports[i];
                    // Copy of i for the handler below; the lambda would otherwise capture the loop
                    // variable itself and see its final value.
                    var index = i;
                    var con = port.AttachedConnector;
                    // -1 when the port is free or its partner is not in the list; the +1 below
                    // then selects the empty entry 0.
                    var selected = !port.IsAttached ? -1 : others.FindIndex(o => inlet
                        ? o.g == con.AttachedFrom && o.j == con.AttachedFromConnectorIndex
                        : o.g == con.AttachedTo && o.j == con.AttachedToConnectorIndex);
                    container.CreateAndAddDropDownRow(port.ConnectorName, new[] { "" }.Concat(others.Select(o => o.g.Tag + ", " + o.c.ConnectorName)).ToList(), selected + 1, (dd, e) =>
                    {
                        // Disconnecting first means the empty entry simply clears the link, and
                        // any other pick replaces the old link.
                        surface.DisconnectObject(port);
                        if (dd.SelectedIndex < 1)
                        {
                            return;
                        }
                        var o = others[dd.SelectedIndex - 1];
                        // The chosen port is freed as well, so each of the two ports ends up with
                        // a single connection.
                        surface.DisconnectObject(o.c);
                        if (inlet)
                        {
                            // For an inlet, the other block is the source: its outlet o.j feeds
                            // this block's inlet index.
                            Diagram.DiagramControl.ConnectObject(owner, surface, (GraphicObject)o.g, (GraphicObject)go, o.j, index);
                        }
                        else
                        {
                            Diagram.DiagramControl.ConnectObject(owner, surface, (GraphicObject)go, (GraphicObject)o.g, index, o.j);
                        }
                    });
                }
            }

            AddPorts(true);
            AddPorts(false);
        }
    }
}
