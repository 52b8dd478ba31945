// Stand-in for the host's SkiaSharp drawing library: points, graphic objects with ports,
// connectors, the graphic of an external unit operation, and the drawing surface.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums.GraphicObjects;
using WELNOLIO.Interfaces2;

namespace WELNOLIO.DrawingTools.Point
{
    public class Point
    {
        public float X, Y;

        public Point(float x, float y) { X = x; Y = y; }
    }
}

namespace WELNOLIO.Drawing.SkiaSharp.GraphicObjects
{
    using Point = WELNOLIO.DrawingTools.Point.Point;

    public class ConnectionPoint : IConnectionPoint
    {
        public Point Position { get; set; } = new Point(0, 0);
        public ConType Type { get; set; }
        public ConDir Direction { get; set; }
        public string ConnectorName { get; set; } = "";
        public bool IsAttached { get; set; }
        public bool Active { get; set; } = true;
        public IConnectorGraphicObject AttachedConnector { get; set; }
    }

    /// <summary>A box on the drawing surface; saved with its ports' connections.</summary>
    public class GraphicObject : IGraphicObject, ICustomXMLSerialization
    {
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Description { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; } = 40;
        public float Height { get; set; } = 40;
        public bool Calculated { get; set; }
        public ISimulationObject Owner { get; set; }
        public List<IConnectionPoint> InputConnectors { get; } = new List<IConnectionPoint>();
        public List<IConnectionPoint> OutputConnectors { get; } = new List<IConnectionPoint>();
        public IConnectionPoint EnergyConnector { get; } = new ConnectionPoint { Type = ConType.ConEn };

        public virtual void CreateConnectors(int inCount, int outCount)
        {
            while (InputConnectors.Count < inCount) InputConnectors.Add(new ConnectionPoint { Type = ConType.ConIn, Position = new Point(X, Y + Height / 2) });
            while (OutputConnectors.Count < outCount) OutputConnectors.Add(new ConnectionPoint { Type = ConType.ConOut, Position = new Point(X + Width, Y + Height / 2) });
        }

        public virtual void Draw(object canvas)
        {
            using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true, TextSize = 10 })
            {
                ((SKCanvas)canvas).DrawText(Tag, X, Y + Height + 12, paint);
                paint.IsStroke = true;
                ((SKCanvas)canvas).DrawRect(X, Y, Width, Height, paint);
            }
        }

        public virtual List<XElement> SaveData()
        {
            var elements = XMLSerializer.XMLSerializer.Serialize(this);
            elements.Insert(0, new XElement("Type", GetType().FullName));
            elements.Add(new XElement("InputConnectors", InputConnectors.Select(Save)));
            elements.Add(new XElement("OutputConnectors", OutputConnectors.Select(Save)));
            return elements;
        }

        static XElement Save(IConnectionPoint c)
        {
            var con = c.AttachedConnector;
            return new XElement("Connector", new XAttribute("IsAttached", c.IsAttached),
                new XAttribute("AttachedFromObjID", c.IsAttached ? con.AttachedFrom.Name : ""),
                new XAttribute("AttachedFromConnIndex", c.IsAttached ? con.AttachedFromConnectorIndex : 0),
                new XAttribute("AttachedToObjID", c.IsAttached ? con.AttachedTo.Name : ""),
                new XAttribute("AttachedToConnIndex", c.IsAttached ? con.AttachedToConnectorIndex : 0));
        }

        public virtual bool LoadData(List<XElement> data) => XMLSerializer.XMLSerializer.Deserialize(this, data);
    }

    /// <summary>The line that joins an output port of one object to an input port of another.</summary>
    public class ConnectorGraphic : GraphicObject, IConnectorGraphicObject
    {
        public IGraphicObject AttachedFrom { get; set; }
        public IGraphicObject AttachedTo { get; set; }
        public int AttachedFromConnectorIndex { get; set; }
        public int AttachedToConnectorIndex { get; set; }

        public override void Draw(object canvas)
        {
            var a = AttachedFrom.OutputConnectors[AttachedFromConnectorIndex].Position;
            var b = AttachedTo.InputConnectors[AttachedToConnectorIndex].Position;
            using (var paint = new SKPaint { Color = SKColors.SteelBlue, StrokeWidth = 2, IsAntialias = true })
                ((SKCanvas)canvas).DrawLine(a.X, a.Y, b.X, b.Y, paint);
        }
    }

    /// <summary>The graphic of an external unit operation: its owner creates the ports and draws it.</summary>
    public class ExternalUnitOperationGraphic : GraphicObject
    {
        public override void CreateConnectors(int inCount, int outCount) => ((IExternalUnitOperation)Owner).CreateConnectors();

        public override void Draw(object canvas) => ((IExternalUnitOperation)Owner).Draw(canvas);
    }
}

namespace WELNOLIO.Drawing.SkiaSharp
{
    using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;

    public class GraphicsSurface
    {
        public bool NetworkMode;
        public float Zoom = 1, OffsetX, OffsetY;
        public List<IGraphicObject> DrawingObjects = new List<IGraphicObject>();

        /// <summary>Fits every object into a view of the given size.</summary>
        public void ZoomAll(int width, int height)
        {
            var objs = DrawingObjects.Where(o => !(o is ConnectorGraphic)).ToList();
            if (objs.Count == 0) return;
            float x0 = objs.Min(o => o.X), y0 = objs.Min(o => o.Y);
            float x1 = objs.Max(o => o.X + o.Width), y1 = objs.Max(o => o.Y + o.Height);
            Zoom = Math.Min(width / Math.Max(x1 - x0, 1), height / Math.Max(y1 - y0, 1));
            OffsetX = -x0 + (width / Zoom - (x1 - x0)) / 2;
            OffsetY = -y0 + (height / Zoom - (y1 - y0)) / 2;
        }

        public void UpdateSurface(SKCanvas canvas)
        {
            canvas.Clear(SKColors.White);
            canvas.Save();
            canvas.Scale(Zoom);
            canvas.Translate(OffsetX, OffsetY);
            foreach (var obj in DrawingObjects.OrderBy(o => o is ConnectorGraphic ? 0 : 1)) obj.Draw(canvas);
            canvas.Restore();
        }

        /// <summary>The object under a point of the view, or null.</summary>
        public IGraphicObject FindObjectAtPoint(float x, float y)
        {
            float sx = x / Zoom - OffsetX, sy = y / Zoom - OffsetY;
            return DrawingObjects.LastOrDefault(o => !(o is ConnectorGraphic) && sx >= o.X && sx <= o.X + o.Width && sy >= o.Y && sy <= o.Y + o.Height);
        }

        public IConnectorGraphicObject ConnectObject(IGraphicObject from, IGraphicObject to, int fromPort, int toPort)
        {
            IConnectionPoint cfrom = from.OutputConnectors[fromPort], cto = to.InputConnectors[toPort];
            if (cfrom.IsAttached || cto.IsAttached) throw new InvalidOperationException("The port is already connected.");
            var con = new ConnectorGraphic { Name = Guid.NewGuid().ToString(), AttachedFrom = from, AttachedTo = to, AttachedFromConnectorIndex = fromPort, AttachedToConnectorIndex = toPort };
            cfrom.IsAttached = cto.IsAttached = true;
            cfrom.AttachedConnector = cto.AttachedConnector = con;
            DrawingObjects.Add(con);
            return con;
        }

        public void DisconnectObject(IConnectionPoint port)
        {
            if (!port.IsAttached) return;
            var con = port.AttachedConnector;
            foreach (var cp in new[] { con.AttachedFrom.OutputConnectors[con.AttachedFromConnectorIndex], con.AttachedTo.InputConnectors[con.AttachedToConnectorIndex] })
            {
                cp.IsAttached = false;
                cp.AttachedConnector = null;
            }
            DrawingObjects.Remove((IGraphicObject)con);
        }
    }
}
