/*
 * Gives every network element a rectangular graphic with inlet ports on the left and outlet ports
 * on the right, an icon drawn from embedded resources and a three-tab Eto editor. Results come
 * from one list of name, SI value and unit tuples, which feeds the property names, values and
 * units. Subclasses supply the port counts, the icon file, the settings rows and the results.
 * WrappedBlock runs a host unit operation between an upstream node's outlet stream and a
 * downstream node's inlet stream. BoundaryBlock holds the pressure and flow specs of a network
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;
using WELNOLIO.Interfaces.Enums.GraphicObjects;
using WELNOLIO.Interfaces2;
using WELNOLIO.ExtensionMethods;
using WELNOLIO.Thermodynamics.Streams;
using SystemsOfUnits = WELNOLIO.SharedClasses.SystemsOfUnits;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    /// <summary>
    /// What the network blocks share: ports, icon drawing, cloning (through SaveData/LoadData),
    /// the empty editor hooks, Owner, results as properties and the compact editor.
    /// </summary>
    public abstract class NetworkBlock : UnitOperations.UnitOpBaseClass, IExternalUnitOperation, INetworkObject
    {
        public abstract NetworkObjectType NetworkObjType { get; }

        /// <summary>
        /// Decoded lazily on the first Draw and then reused for every later draw of this instance.
        /// </summary>
        SKImage Image;

        /// <summary>
        /// The icon's file name in PipeNetwork/Resources.
        /// </summary>
        protected abstract string IconName { get; }

        /// <summary>
        /// Read by CreateConnectors to decide how many ports to create and how to space them.
        /// </summary>
        protected abstract int InletPorts { get; }

        protected abstract int OutletPorts { get; }

        [System.Xml.Serialization.XmlIgnore, Newtonsoft.Json.JsonIgnore]
        public new PipeNetworkUnitOperation Owner { get; set; }

        public override bool MobileCompatible
        {
            get
            {
                return false;
            }
        }

        public abstract string Description { get; }

        /// <summary>
        /// The display name, upper-cased with its spaces removed, then a dash: "Pipe Segment" gives
        /// "PIPESEGMENT-".
        /// </summary>
        public string Prefix
        {
            get
            {
                return GetDisplayName().ToUpper().Replace(" ", "") + "-";
            }
        }

        /// <summary>
        /// May be called again after the graphic moves or resizes, because existing connectors keep
        /// their attachments and only get new positions and names. Connectors beyond the port count
        /// are neither removed nor repositioned.
        /// </summary>
        public void CreateConnectors()
        {

            float x = GraphicObject.X, y = GraphicObject.Y, width = GraphicObject.Width, height = GraphicObject.Height;

            // The ports are spread evenly down each side. Ports that exist already are only moved
            // and renamed.
            for (int i = 0; i < InletPorts; i++)
            {
                if (GraphicObject.InputConnectors.Count <= i) GraphicObject.InputConnectors.Add(new ConnectionPoint() { Type = ConType.ConIn, Direction = ConDir.Right });
                // Port i sits at (i+1)/(n+1) of the height. With five ports and a height of 100
                // they sit 16.7, 33.3, 50, 66.7 and 83.3 below the top; a single port sits at the
                // middle.
                GraphicObject.InputConnectors[i].Position = new DrawingTools.Point.Point(x, y + (i + 1f) / (InletPorts + 1) * height);
                GraphicObject.InputConnectors[i].ConnectorName = InletPorts == 1 ? "Inlet Port" : "Inlet Port #" + (i + 1);
            }
            for (int i = 0; i < OutletPorts; i++)
            {
                if (GraphicObject.OutputConnectors.Count <= i) GraphicObject.OutputConnectors.Add(new ConnectionPoint() { Type = ConType.ConOut, Direction = ConDir.Right });
                GraphicObject.OutputConnectors[i].Position = new DrawingTools.Point.Point(x + width, y + (i + 1f) / (OutletPorts + 1) * height);
                GraphicObject.OutputConnectors[i].ConnectorName = OutletPorts == 1 ? "Outlet Port" : "Outlet Port #" + (i + 1);
            }

            // Blocks have no energy port, so the energy connector is switched off.
            GraphicObject.EnergyConnector.Active = false;
        }

        public void Draw(object g)
        {

            // The drawing target must be an SKCanvas; any other object makes this cast throw.
            var canvas = (SKCanvas)g;

            // The icon is decoded once per instance and stretched over the element's box.
            if (Image is null)
            {
                using (var stream = GetIconStream())
                using (var bmp = SKBitmap.Decode(stream))
                    Image = SKImage.FromBitmap(bmp);
            }

            using (var paint = new SKPaint() { IsAntialias = GlobalSettings.Settings.DrawingAntiAlias, FilterQuality = SKFilterQuality.High })
            {
                canvas.DrawImage(Image, new SKRect(GraphicObject.X, GraphicObject.Y, GraphicObject.X + GraphicObject.Width, GraphicObject.Y + GraphicObject.Height), paint);
            }

        }

        Stream GetIconStream()
        {
            // The resource name is the resource folder's namespace followed by the icon file name,
            // so IconName must match an embedded file exactly.
            return typeof(NetworkBlock).Assembly.GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources." + IconName);
        }

        public override string GetDisplayDescription()
        {
            return Description;
        }

        public override object GetIconBitmap()
        {
            return new System.Drawing.Bitmap(GetIconStream());
        }

        public override byte[] GetIconBitmapBytes()
        {
            // Returns the icon file's encoded bytes as stored, without decoding them.
            using (var stream = GetIconStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public void PopulateEditorPanel(object container)
        {
        }

        public object ReturnInstance(string typename)
        {
            // Ignores typename and returns a new instance of this object's runtime type with
            // default settings.
            return Activator.CreateInstance(GetType());
        }

        /// <summary>
        /// Needs Owner and its flowsheet for the unit system and number format. It builds a
        /// Properties page, a Connections page and, once Calculated is set, a Results page.
        /// </summary>
        public Eto.Forms.Form GetNetworkObjectEditor()
        {

            var f = new Eto.Forms.Form();
            f.Width = (int)(500 * GlobalSettings.Settings.DpiScale);
            f.Height = (int)(500 * GlobalSettings.Settings.DpiScale);
            f.Title = GraphicObject.Tag + " - Properties Editor";
            f.Icon = Eto.Drawing.Icon.FromResource("WELNOLIO.UnitOperations.PipeNetwork.Resources.icons8-edit_property.ico");

            var su = Owner.GetFlowsheet().FlowsheetOptions.SelectedUnitSystem;
            var nf = Owner.GetFlowsheet().FlowsheetOptions.NumberFormat;

            var tabs = new Eto.Forms.DocumentControl { AllowReordering = true };

            var layout = UI.Shared.Common.GetDefaultContainer();

            UI.Shared.Common.CreateAndAddLabelRow(layout, "Object Details");

            UI.Shared.Common.CreateAndAddTwoLabelsRow(layout, "Type", GetDisplayDescription());

            // The name box writes straight to the graphic's Tag, which is also the text shown in
            // the form title.
            UI.Shared.Common.CreateAndAddStringEditorRow(layout, "Name", GraphicObject.Tag, (arg3, ev) =>
            {
                GraphicObject.Tag = arg3.Text;
            });

            UI.Shared.Common.CreateAndAddLabelRow(layout, "Properties");

            // Subclasses add their own rows here; the base hook adds none.
            PopulateSettings(layout, su, nf);

            tabs.Pages.Add(new Eto.Forms.DocumentPage() { Text = "Properties", Content = new Eto.Forms.Scrollable { Content = layout }, Closable = false });

            var connectionslayout = UI.Shared.Common.GetDefaultContainer();
            new Editors.ConnectionsEditor(this, Owner, connectionslayout);

            tabs.Pages.Add(new Eto.Forms.DocumentPage() { Text = "Connections", Content = new Eto.Forms.Scrollable { Content = connectionslayout }, Closable = false });

            // The results tab appears only after a calculation.
            if (Calculated)
            {
                var resultslayout = new Eto.Forms.TableLayout();
                new UI.Desktop.Editors.Results(this, resultslayout);
                tabs.Pages.Add(new Eto.Forms.DocumentPage() { Text = "Results", Content = new Eto.Forms.Scrollable { Content = resultslayout }, Closable = false });
            }

            f.Content = tabs;

            f.SetFontAndPadding();

            return f;
        }

        /// <summary>
        /// Adds the block's own settings to the Properties page of its editor.
        /// </summary>
        protected virtual void PopulateSettings(Eto.Forms.DynamicLayout layout, IUnitsOfMeasure su, string nf)
        {
        }

        /// <summary>
        /// A text box row for a value stored in SI and shown in the given unit. Invalid text turns
        /// red and leaves the last valid value in place.
        /// </summary>
        protected static void AddValueRow(Eto.Forms.DynamicLayout layout, string nf, string label, string unit, double value, Action<double> set)
        {
            // The label gets the unit in parentheses unless the unit is empty. The box shows the
            // SI value converted into that unit; with a pressure unit of bar, 101325 Pa shows as
            // 1.01325. Valid text is parsed as an expression and converted back to SI before set
            // is called.
            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, label + (unit == "" ? "" : " (" + unit + ")"), SystemsOfUnits.Converter.ConvertFromSI(unit, value), (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    set(SystemsOfUnits.Converter.ConvertToSI(unit, arg3.Text.ParseExpressionToDouble()));
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });
        }

        /// <summary>
        /// The outlet stream of the upstream node on inlet port 0.
        /// </summary>
        protected MaterialStream InletStream()
        {
            // Inlet port 0 must be attached and the object upstream must be a Node. The upstream
            // connector's index is the key into that node's outlet dictionary, which must already
            // hold a stream under that key.
            var con = GraphicObject.InputConnectors[0].AttachedConnector;
            return ((Node)con.AttachedFrom.Owner).OutletMaterialStreams[con.AttachedFromConnectorIndex];
        }

        /// <summary>
        /// The inlet stream of the downstream node on an outlet port.
        /// </summary>
        protected MaterialStream OutletStream(int port)
        {
            // The outlet port must be attached and the object downstream must be a Node. The
            // downstream connector's index picks the key in that node's inlet dictionary.
            var con = GraphicObject.OutputConnectors[port].AttachedConnector;
            return ((Node)con.AttachedTo.Owner).InletMaterialStreams[con.AttachedToConnectorIndex];
        }

        /// <summary>
        /// Each property: name, SI value and unit in the given unit system.
        /// </summary>
        protected virtual List<Tuple<string, double, string>> GetResults(IUnitsOfMeasure su)
        {
            return new List<Tuple<string, double, string>>();
        }

        public override string[] GetDefaultProperties()
        {
            // Only the names are used, so the unit system passed here does not matter.
            return GetResults(new SystemsOfUnits.SI()).Select(r => r.Item1).ToArray();
        }

        public override string[] GetProperties(PropertyType proptype)
        {
            return GetDefaultProperties();
        }

        public override object GetPropertyValue(string prop, IUnitsOfMeasure su = null)
        {
            // An unknown name makes First throw. The SI value is converted into the unit that the
            // result list gives for the chosen system.
            var r = GetResults(su ?? new SystemsOfUnits.SI()).First(x => x.Item1 == prop);
            return r.Item2.ConvertFromSI(r.Item3);
        }

        public override string GetPropertyUnit(string prop, IUnitsOfMeasure su = null)
        {
            return GetResults(su ?? new SystemsOfUnits.SI()).First(x => x.Item1 == prop).Item3;
        }

    }

    /// <summary>
    /// A block that wraps one of the host's unit operations as the compressor does: the inlet is
    /// the upstream node's outlet stream, the outlet the downstream node's inlet stream.
    /// </summary>
    public abstract class WrappedBlock<T> : NetworkBlock where T : UnitOperations.UnitOpBaseClass, new()
    {
        /// <summary>
        /// Each block owns its own host unit operation. It is saved and loaded as the child
        /// elements of a BaseUnitOperation element.
        /// </summary>
        public T BaseUnitOperation = new T();

        protected override int InletPorts => 1;

        protected override int OutletPorts => 1;

        public override bool LoadData(List<XElement> data)
        {
            // Without that element the wrapped operation keeps its defaults; the block's own data
            // then loads as usual.
            var elem = data.Where(x => x.Name == "BaseUnitOperation").FirstOrDefault();
            if (elem != null)
            {
                BaseUnitOperation.LoadData(elem.Elements().ToList());
            }
            return base.LoadData(data);
        }

        public override List<XElement> SaveData()
        {
            var data = base.SaveData();
            data.Add(new XElement("BaseUnitOperation", BaseUnitOperation.SaveData()));
            return data;
        }

        /// <summary>
        /// The wrapped operation's flowsheet and property package are set from the owner on every
        /// call. The inlet is prepared and calculated first, so the wrapped operation starts from a
        /// complete state.
        /// </summary>
        public override void Calculate(object args = null)
        {
            var inletstr = InletStream();
            var outletstr = OutletStream(0);

            BaseUnitOperation.SetFlowsheet(Owner.FlowSheet);
            BaseUnitOperation.PropertyPackage = Owner.PropertyPackage;

            Owner.SetupStreamForCalc(inletstr);
            inletstr.Calculate();

            BaseUnitOperation.Calculated = false;
            // The wrapped operation receives the inlet, the outlet and a new energy stream as an
            // object array, in that order. If it throws, Calculated stays false.
            BaseUnitOperation.Calculate(new object[] { inletstr, outletstr, new Streams.EnergyStream() });
            BaseUnitOperation.LastUpdated = DateTime.Now;
            BaseUnitOperation.Calculated = true;

            // The outlet was written by the wrapped operation and is prepared and recalculated
            // afterwards.
            Owner.SetupStreamForCalc(outletstr);
            outletstr.Calculate();
        }

        /// <summary>
        /// Properties come from the wrapped operation, so GetResults is bypassed for wrapped
        /// blocks.
        /// </summary>
        public override string[] GetDefaultProperties()
        {
            return BaseUnitOperation.GetDefaultProperties();
        }

        public override object GetPropertyValue(string prop, IUnitsOfMeasure su = null)
        {
            return BaseUnitOperation.GetPropertyValue(prop, su);
        }

        public override string GetPropertyUnit(string prop, IUnitsOfMeasure su = null)
        {
            return BaseUnitOperation.GetPropertyUnit(prop, su);
        }

    }

    /// <summary>
    /// A source or a sink: a boundary of the network with its specs and the flowsheet stream that
    /// it stands for.
    /// </summary>
    public abstract class BoundaryBlock : NetworkBlock
    {
        /// <summary>
        /// The defaults are a pressure spec of 101325 Pa and flow specs of 1 in SI units.
        /// </summary>
        public BoundarySpecification BoundarySpec { get; set; } = BoundarySpecification.Pressure;

        public double PressureSpec { get; set; } = 101325;

        public double MassFlowSpec { get; set; } = 1;

        public double MolarFlowSpec { get; set; } = 1;

        public double VolumetricFlowSpec { get; set; } = 1;

        /// <summary>
        /// The name of the flowsheet stream on one of the unit operation's ports.
        /// </summary>
        public string AssociatedMaterialStream { get; set; } = "";

        /// <summary>
        /// The unit operation's ports whose streams this block may stand for.
        /// </summary>
        protected abstract IEnumerable<IGraphicObject> GetPortStreams();

        protected override void PopulateSettings(Eto.Forms.DynamicLayout layout, IUnitsOfMeasure su, string nf)
        {
            var streams = GetPortStreams().ToList();
            // The list shows each stream's Tag but stores its Name. A name that matches no listed
            // stream gives index -1, so nothing is selected.
            UI.Shared.Common.CreateAndAddDropDownRow(layout, "Associated Material Stream", streams.Select(s => s.Tag).ToList(), streams.FindIndex(s => s.Name == AssociatedMaterialStream), (arg3, ev) =>
            {
                AssociatedMaterialStream = streams[arg3.SelectedIndex].Name;
            });
            // The list follows the order of BoundarySpecification.
            UI.Shared.Common.CreateAndAddDropDownRow(layout, "Boundary Specification", new List<string>() { "None", "Pressure", "Mass Flow", "Molar Flow", "Volumetric Flow", "Pressure and Mass Flow", "Pressure and Molar Flow", "Pressure and Volumetric Flow" }, (int)BoundarySpec, (arg3, ev) =>
            {
                // The selected index is cast straight to the enum, so the list order must not
                // change.
                BoundarySpec = (BoundarySpecification)arg3.SelectedIndex;
            });
            AddValueRow(layout, nf, "Pressure", su.pressure, PressureSpec, v => PressureSpec = v);
            AddValueRow(layout, nf, "Mass Flow", su.massflow, MassFlowSpec, v => MassFlowSpec = v);
            AddValueRow(layout, nf, "Molar Flow", su.molarflow, MolarFlowSpec, v => MolarFlowSpec = v);
            AddValueRow(layout, nf, "Volumetric Flow", su.volumetricFlow, VolumetricFlowSpec, v => VolumetricFlowSpec = v);
        }

        /// <summary>
        /// The results are the specs themselves, with nothing calculated.
        /// </summary>
        protected override List<Tuple<string, double, string>> GetResults(IUnitsOfMeasure su)
        {
            return new List<Tuple<string, double, string>>
            {
                Tuple.Create("Pressure Spec", PressureSpec, su.pressure),
                Tuple.Create("Mass Flow Spec", MassFlowSpec, su.massflow),
                Tuple.Create("Molar Flow Spec", MolarFlowSpec, su.molarflow),
                Tuple.Create("Volumetric Flow Spec", VolumetricFlowSpec, su.volumetricFlow),
            };
        }

    }

}
