/*
 * Draws the network held by a PipeNetworkUnitOperation and lets the user add blocks and open their
 * editors. Each paint renders the owner's DiagramSurface onto a SkiaSharp bitmap and hands it to
 * Eto as a PNG image. The pointer position is kept on every move and press, so a context-menu item
 * (one per key of the owner's ObjectList) places its new block at the last pointer position seen
 * over the control. A double-click opens the editor of the block under the pointer. AddObject
 * enters each new block in the surface and in the owner's name-keyed dictionaries, and
 * ConnectObject joins two ports through a surface.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using SkiaSharp;
using WELNOLIO.Drawing.SkiaSharp;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.Interfaces;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;

namespace WELNOLIO.UnitOperations.PipeNetwork.Diagram
{
    /// <summary>
    /// The network designer: draws the unit operation's diagram, adds blocks from its context menu
    /// and opens a block's editor on double-click.
    /// </summary>
    public class DiagramControl : Drawable
    {
        readonly PipeNetworkUnitOperation owner;

        /// <summary>
        /// Last pointer location in view coordinates; the menu items read it when clicked to place
        /// the new block.
        /// </summary>
        PointF mouse;

        public DiagramControl(PipeNetworkUnitOperation owner)
        {
            this.owner = owner;
            // Tracking presses as well as moves means a press with no movement before it still
            // updates the point used by the menu.
            EventHandler<MouseEventArgs> track = (s, e) => mouse = e.Location;
            MouseMove += track;
            MouseDown += track;
            MouseDoubleClick += (s, e) =>
            {
                // Only a graphic whose Owner is an INetworkObject opens an editor; empty space and
                // connector lines do nothing.
                if (owner.DiagramSurface.FindObjectAtPoint(e.Location.X, e.Location.Y)?.Owner is INetworkObject block)
                {
                    var editor = block.GetNetworkObjectEditor();
                    // The editor is shown without blocking, so the diagram is repainted when it
                    // closes to show any changed tags or connections.
                    editor.Closed += (s2, e2) => Invalidate();
                    editor.Show();
                }
            };
            ContextMenu = new ContextMenu();
            // The menu is built once, from the keys present when the control is created.
            foreach (var key in owner.ObjectList.Keys)
            {
                var item = new ButtonMenuItem { Text = key };
                item.Click += (s, e) =>
                {
                    // Turns the view point into surface coordinates, undoing UpdateSurface's scale
                    // and then translation: with zoom 2 and offset 10, a pointer at x = 100 gives
                    // 100 / 2 - 10 = 40.
                    AddObject(owner, key, mouse.X / owner.DiagramSurface.Zoom - owner.DiagramSurface.OffsetX, mouse.Y / owner.DiagramSurface.Zoom - owner.DiagramSurface.OffsetY);
                    Invalidate();
                };
                ContextMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Adds a new block of the type listed under the key at a point of the surface.
        /// </summary>
        public static ISimulationObject AddObject(PipeNetworkUnitOperation owner, string key, float x, float y)
        {
            // A new instance of the same type as the ObjectList entry, so that entry's type needs
            // a parameterless constructor. With two Valves already present, the Tag built below is
            // "Valve 3".
            var obj = (ISimulationObject)Activator.CreateInstance(owner.ObjectList[key].GetType());
            var graphic = new ExternalUnitOperationGraphic
            {
                Name = Guid.NewGuid().ToString(),
                Tag = key + " " + (owner.NetworkObjects.Values.Count(o => o.GetType() == obj.GetType()) + 1),
                Description = obj.GetDisplayDescription(),
                X = x,
                Y = y,
                Width = 40,
                Height = 40,
                Owner = obj
            };
            // The object and its graphic share one new GUID name, which is the key in both
            // dictionaries below, so Add does not meet a duplicate.
            obj.Name = graphic.Name;
            obj.GraphicObject = graphic;
            ((INetworkObject)obj).Owner = owner;
            obj.SetFlowsheet(owner.FlowSheet);
            // Runs after the block's Owner and flowsheet are set, so both are in place when the
            // graphic builds its ports.
            graphic.CreateConnectors(0, 0);
            // The graphic goes on the surface to be drawn and hit-tested, and into
            // NetworkGraphicObjects so that ConnectionsEditor can list its ports.
            owner.DiagramSurface.DrawingObjects.Add(graphic);
            owner.NetworkGraphicObjects.Add(graphic.Name, graphic);
            owner.NetworkObjects.Add(obj.Name, obj);
            return obj;
        }

        /// <summary>
        /// Draws the diagram with SkiaSharp and shows it as a bitmap.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Keeps the bitmap at least 1 by 1 pixel while the control has no size yet.
            using (var bmp = new SKBitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
            using (var canvas = new SKCanvas(bmp))
            {
                owner.DiagramSurface.UpdateSurface(canvas);
                // The Skia pixels reach Eto through a PNG encoded in memory and decoded again on
                // every paint.
                using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
                using (var stream = data.AsStream())
                using (var image = new Bitmap(stream))
                {
                    e.Graphics.DrawImage(image, 0, 0);
                }
            }
        }

        /// <summary>
        /// Joins output port fromPort of gObjFrom to input port toPort of gObjTo by handing them to
        /// the given surface; ConnectionsEditor calls it for each new link.
        /// </summary>
        public static void ConnectObject(PipeNetworkUnitOperation owner, GraphicsSurface surface, GraphicObject gObjFrom, GraphicObject gObjTo, int fromPort, int toPort)
        {
            surface.ConnectObject(gObjFrom, gObjTo, fromPort, toPort);
        }
    }
}
