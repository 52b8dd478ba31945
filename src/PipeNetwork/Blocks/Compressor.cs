/*
 * Wraps a general compressor unit operation so it can act as a block in a pipe network. Its XML
 * persistence nests the wrapped operation's data inside its own. It draws itself from embedded
 * icons and builds an Eto properties editor whose fields write straight into the wrapped
 * operation. Calculate needs both connectors attached: it takes the inlet stream from the upstream
 * node and the outlet stream from the downstream node, runs the wrapped compressor between them,
 * then stores averaged values. Property queries answer five network-level names locally and pass
 * every other name to the wrapped operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using SkiaSharp;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces.Enums;
using WELNOLIO.Interfaces.Enums.GraphicObjects;
using WELNOLIO.Interfaces2;
using WELNOLIO.ExtensionMethods;
using SystemsOfUnits = WELNOLIO.SharedClasses.SystemsOfUnits;

namespace WELNOLIO.UnitOperations.PipeNetwork.Blocks
{

    [Obsolete]
    public class Compressor : UnitOperations.UnitOpBaseClass, IExternalUnitOperation, INetworkObject
    {
        /// <summary>
        /// Get-only with an initializer, so every instance reports the compressor kind to the
        /// network.
        /// </summary>
        public NetworkObjectType NetworkObjType { get; } = NetworkObjectType.Compressor;

        /// <summary>
        /// Compressor icon, decoded on the first Draw call and reused on later calls.
        /// </summary>
        SKImage Image;

        /// <summary>
        /// Flow-direction arrow icon, loaded the same way as Image.
        /// </summary>
        SKImage ImageArrowForward;

        /// <summary>
        /// Temporary file used while decoding the compressor icon; it keeps the last path even
        /// after the file is deleted.
        /// </summary>
        string ImagePath = "";

        string ImageArrowForwardPath = "";

        /// <summary>
        /// Holds every compressor parameter and performs the thermodynamic calculation; the editor,
        /// persistence, cloning and property queries all delegate to it.
        /// </summary>
        public WELNOLIO.UnitOperations.UnitOperations.Compressor BaseUnitOperation;

        public Compressor()
        {
            BaseUnitOperation = new WELNOLIO.UnitOperations.UnitOperations.Compressor();
            // New blocks compute from a pressure increase until the editor or LoadData replaces
            // this mode.
            BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.DeltaP;
        }

        public override bool LoadData(List<XElement> data)
        {

            // Only the first child named BaseUnitOperation is used. If none exists, the wrapped
            // operation keeps its constructor defaults.
            var elem = data.Where(x => x.Name == "BaseUnitOperation").FirstOrDefault();
            if (elem != null)
            {
                BaseUnitOperation.LoadData(elem.Elements().ToList());    
            }

            // The wrapped operation is restored first, and the common fields are then restored by
            // the base class from the same list.
            return base.LoadData(data);
        }

        public override List<XElement> SaveData()
        {

            var data = base.SaveData();

            // LoadData reads this same element name back, so the two names must stay identical or
            // the wrapped settings are lost on reload.
            data.Add(new XElement("BaseUnitOperation", BaseUnitOperation.SaveData()));

            return data;

        }

        /// <summary>
        /// Hides the base Owner with the network-specific type; as a separate auto-property it has
        /// its own storage, and XmlIgnore keeps it out of XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public new PipeNetworkUnitOperation Owner { get; set; }

        /// <summary>
        /// Mean of the inlet and outlet pressures, set by Calculate and held in SI until
        /// GetPropertyValue converts it.
        /// </summary>
        public double AveragePressure { get; set; }

        public double AverageTemperature { get; set; }

        /// <summary>
        /// Taken from the inlet stream alone by Calculate.
        /// </summary>
        public double MassFlow { get; set; }

        public double MolarFlow { get; set; }

        /// <summary>
        /// Mean of the inlet and outlet volumetric flows, set by Calculate.
        /// </summary>
        public double AverageVolumetricFlow { get; set; }

        public override bool MobileCompatible
        {
            get
            {
                return false;
            }
        }

        public override SimulationObjectClass ObjectClass
        {
            get
            {
                return SimulationObjectClass.Compressors_Expanders;
            }

            // The assigned value is ignored; the base class always receives the fixed compressor
            // class, so the getter and base stay consistent.
            set
            {
                base.ObjectClass = SimulationObjectClass.Compressors_Expanders;
            }
        }

        public string Description
        {
            get
            {
                return "Network Compressor";
            }
        }

        public string Prefix
        {
            get
            {
                return "COMPRESSOR-";
            }
        }

        public override object CloneJSON()
        {
            // Copies by a JSON round trip through Json.NET, so only what it serializes from this
            // object reaches the copy.
            return JsonConvert.DeserializeObject<Compressor>(JsonConvert.SerializeObject(this));
        }

        public override object CloneXML()
        {
            // The copy is rebuilt from SaveData, so it also gets the wrapped operation through the
            // nested BaseUnitOperation element.
            var obj = new Compressor();
            obj.LoadData(SaveData());
            return obj;
        }

        public override void CloseEditForm()
        {
        }

        /// <summary>
        /// Inlet goes at the left middle of the bounds and outlet at the right middle. With X=100,
        /// Y=50, Width=40, Height=20, the inlet sits at (100,60) and the outlet at (140,60).
        /// </summary>
        public void CreateConnectors()
        {

            float width = GraphicObject.Width;
            float height = GraphicObject.Height;
            var x = GraphicObject.X;
            var y = GraphicObject.Y;

            // Existing connectors are only moved and renamed. This branch also indexes
            // InputConnectors[0], so an input connector must exist whenever exactly one output
            // does.
            if (GraphicObject.OutputConnectors.Count == 1)
            {
                GraphicObject.OutputConnectors[0].Position = new DrawingTools.Point.Point(x + width, y + height / 2);
                GraphicObject.InputConnectors[0].Position = new DrawingTools.Point.Point(x, y + height / 2);
                GraphicObject.OutputConnectors[0].ConnectorName = "Outlet Port";
                GraphicObject.InputConnectors[0].ConnectorName = "Inlet Port";
            }
            else
            {

                // Otherwise a fresh, unattached inlet/outlet pair is appended.
                var myic = new ConnectionPoint();
                myic.Position = new DrawingTools.Point.Point(x, y + height / 2);
                myic.Type = ConType.ConIn;
                myic.Direction = ConDir.Left;
                myic.ConnectorName = "Inlet Port";
                myic.IsAttached = false;
                myic.AttachedConnector = null;
                GraphicObject.InputConnectors.Add(myic);

                var myoc = new ConnectionPoint();
                myoc.Position = new DrawingTools.Point.Point(x + width, y + height / 2);
                myoc.Type = ConType.ConOut;
                myoc.Direction = ConDir.Right;
                myoc.ConnectorName = "Outlet Port";
                myoc.IsAttached = false;
                myoc.AttachedConnector = null;
                GraphicObject.OutputConnectors.Add(myoc);

            }

            // Calculate creates its own energy stream internally, so the energy port is switched
            // off rather than connected.
            GraphicObject.EnergyConnector.Active = false;
        }

        public override void DisplayEditForm()
        {
        }

        public void Draw(object g)
        {

            var canvas = (SKCanvas)g;

            // The PNG is pulled from the assembly resources, written to a temp file through
            // System.Drawing, and decoded from that file by SkiaSharp; this happens once, on the
            // first call.
            if (Image is null)
            {

                ImagePath = Path.GetTempFileName();
                var myresassembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = myresassembly.GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.icons8-compressor.png"))
                {
                    var img = new System.Drawing.Bitmap(stream);
                    img.Save(ImagePath);
                }

                using (var fs = new FileStream(ImagePath, FileMode.Open))
                using (var bmp = SKBitmap.Decode(fs))
                    Image = SKImage.FromBitmap(bmp);

            }

            // Runs on every call, even after the file is already gone, and any exception from the
            // delete is swallowed.
            try
            {
                File.Delete(ImagePath);
            }
            catch { }

            using (var paint = new SKPaint() { IsAntialias = GlobalSettings.Settings.DrawingAntiAlias, FilterQuality = SKFilterQuality.High })
            {
                // The icon is stretched to the object's full bounds.
                canvas.DrawImage(Image, new SKRect(GraphicObject.X, GraphicObject.Y, GraphicObject.X + GraphicObject.Width, GraphicObject.Y + GraphicObject.Height), paint);
            }

            if (ImageArrowForward is null)
            {

                ImageArrowForwardPath = Path.GetTempFileName();
                var myresassembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = myresassembly.GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.icons8-chevron_right.png"))
                {
                    var img = new System.Drawing.Bitmap(stream);
                    img.Save(ImageArrowForwardPath);
                }

                using (var fs = new FileStream(ImageArrowForwardPath, FileMode.Open))
                using (var bmp = SKBitmap.Decode(fs))
                    ImageArrowForward = SKImage.FromBitmap(bmp);

            }

            try
            {
                File.Delete(ImageArrowForwardPath);
            }
            catch { }

            using (var paint = new SKPaint() { IsAntialias = GlobalSettings.Settings.DrawingAntiAlias, FilterQuality = SKFilterQuality.High })
            {
                var x = GraphicObject.X;
                var y = GraphicObject.Y;
                var width = GraphicObject.Width;
                var height = GraphicObject.Height;
                // A 20-by-20 arrow centered horizontally just above the object. With X=100 and
                // Width=40, it spans x 110 to 130 and y from Y-20 to Y.
                canvas.DrawImage(ImageArrowForward, new SKRect(x + width/2 - 10, y - 20, x + width/2 + 10, y), paint);
            }

        }

        public override string GetDisplayDescription()
        {
            return Description;
        }

        public override string GetDisplayName()
        {
            return "Compressor";
        }

        public override object GetIconBitmap()
        {
            var myresassembly = System.Reflection.Assembly.GetExecutingAssembly();
            // A new Bitmap is built from the resource stream on every call.
            return new System.Drawing.Bitmap(myresassembly.GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.icons8-compressor.png"));
        }

        public override byte[] GetIconBitmapBytes()
        {
            var myresassembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Returns the raw embedded PNG bytes, copied unchanged into memory.
            using (var stream = myresassembly.GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.icons8-compressor.png"))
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
            // The type name is ignored; a new default Compressor is always returned.
            return new Compressor();
        }

        public override void UpdateEditForm()
        {
        }
        /// <summary>
        /// Builds a tabbed editor with Properties and Connections tabs, plus Results once the block
        /// is calculated. Owner must be set, because the unit system and number format come from
        /// its flowsheet. Every field writes straight into BaseUnitOperation.
        /// </summary>
        public Eto.Forms.Form GetNetworkObjectEditor()
        {

            var f = new Eto.Forms.Form();
            // The 500-pixel size is scaled by the DPI setting; a DpiScale of 1.5 gives 750.
            f.Width = (int)(500 * WELNOLIO.GlobalSettings.Settings.DpiScale);
            f.Height = (int)(500 * WELNOLIO.GlobalSettings.Settings.DpiScale);
            f.Title = GraphicObject.Tag + " - Properties Editor";
            f.Icon = Eto.Drawing.Icon.FromResource("WELNOLIO.UnitOperations.PipeNetwork.Resources.icons8-edit_property.ico");

            // Read once when the form is built. Text boxes show SI values converted into this unit
            // system, and edits are converted back to SI before they are stored.
            var su = Owner.GetFlowsheet().FlowsheetOptions.SelectedUnitSystem;
            var nf = Owner.GetFlowsheet().FlowsheetOptions.NumberFormat;

            var tabs = new Eto.Forms.DocumentControl { AllowReordering = true };

            var layout = UI.Shared.Common.GetDefaultContainer();

            UI.Shared.Common.CreateAndAddLabelRow(layout, "Object Details");

            UI.Shared.Common.CreateAndAddTwoLabelsRow(layout, "Type", GetDisplayDescription());

            UI.Shared.Common.CreateAndAddStringEditorRow(layout, "Name", GraphicObject.Tag, (arg3, ev) =>
            {
                GraphicObject.Tag = arg3.Text;
            });

            UI.Shared.Common.CreateAndAddLabelRow(layout, "Properties");

            // Maps the current mode to a dropdown index. The case order must match the list order
            // below; any mode not listed here leaves index 0, which is Outlet Pressure.
            int calcmode = 0;
            switch (BaseUnitOperation.CalcMode)
            {
                case WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.OutletPressure:
                    calcmode = 0;
                    break;
                case WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.DeltaP:
                    calcmode = 1;
                    break;
                case WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.Power_Required:
                    calcmode = 2;
                    break;
                case WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.Energy_Stream:
                    calcmode = 3;
                    break;
                case WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.Adiabatic_Head:
                    calcmode = 4;
                    break;
                case WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.PerformanceCurves:
                    calcmode = 5;
                    break;
            }

            UI.Shared.Common.CreateAndAddDropDownRow(layout, "Calculation Mode",
                    new List<string>() { 
                    "Outlet Pressure",
                    "Pressure Variation",
                    "Power Required",
                    "Energy Stream",
                    "Known Head",
                    "Performance Curves" }, calcmode, (arg3, ev) =>
                    {
                        // Inverse of the mapping above. An index outside 0 to 5 leaves the mode
                        // unchanged.
                        switch (arg3.SelectedIndex)
                        {
                            case 0:
                                BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.OutletPressure;
                                break;
                            case 1:
                                BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.DeltaP;
                                break;
                            case 2:
                                BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.Power_Required;
                                break;
                            case 3:
                                BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.Energy_Stream;
                                break;
                            case 4:
                                BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.Adiabatic_Head;
                                break;
                            case 5:
                                BaseUnitOperation.CalcMode = WELNOLIO.UnitOperations.UnitOperations.Compressor.CalculationMode.PerformanceCurves;
                                break;
                        }
                    });

            UI.Shared.Common.CreateAndAddDropDownRow(layout, "Thermodynamic Path",
                new List<string>() { "Adiabatic", "Polytropic" }, (int)BaseUnitOperation.ProcessPath, (arg3, ev) =>
                {
                    switch (arg3.SelectedIndex)
                    {
                        case 0:
                            BaseUnitOperation.ProcessPath = WELNOLIO.UnitOperations.UnitOperations.Compressor.ProcessPathType.Adiabatic;
                            break;
                        case 1:
                            BaseUnitOperation.ProcessPath = WELNOLIO.UnitOperations.UnitOperations.Compressor.ProcessPathType.Polytropic;
                            break;
                    }
                });

            UI.Shared.Common.CreateAndAddButtonRow(layout, "Edit Performance Curves", null, (btn, ea) =>
            {
                // Opens a modal dialog that edits the wrapped operation's curves directly.
                var form = new EditingForm_CompressorExpander_Curves()
                {
                    simobj = BaseUnitOperation
                };
                form.ShowDialog();
            });

            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Rotation Speed", BaseUnitOperation.Speed, (arg3, ev) =>
            {
                // Invalid text turns red and leaves the stored value untouched; the rows below
                // follow the same pattern.
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    // The parsed value is truncated to an integer, so "1500.9" stores 1500.
                    BaseUnitOperation.Speed = (int)arg3.Text.ParseExpressionToDouble();
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });

            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Pressure Increase (" + su.deltaP + ")", SystemsOfUnits.Converter.ConvertFromSI(su.deltaP, BaseUnitOperation.DeltaP), (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    // Stored in SI. With a kPa unit system, typing 200 stores the SI equivalent of
                    // 200 kPa.
                    BaseUnitOperation.DeltaP = SystemsOfUnits.Converter.ConvertToSI(su.deltaP, arg3.Text.ParseExpressionToDouble());
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });

            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Outlet Pressure (" + su.pressure + ")", SystemsOfUnits.Converter.ConvertFromSI(su.pressure, BaseUnitOperation.POut), (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    BaseUnitOperation.POut = SystemsOfUnits.Converter.ConvertToSI(su.pressure, arg3.Text.ParseExpressionToDouble());
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });
            
            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Power Required (" + su.heatflow + ")", SystemsOfUnits.Converter.ConvertFromSI(su.heatflow, BaseUnitOperation.DeltaQ), (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    BaseUnitOperation.DeltaQ = SystemsOfUnits.Converter.ConvertToSI(su.heatflow, arg3.Text.ParseExpressionToDouble());
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });
            
            // Taken as a percentage and stored exactly as typed, with no unit conversion.
            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Adiabatic Efficiency (%)", BaseUnitOperation.AdiabaticEfficiency, (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    BaseUnitOperation.AdiabaticEfficiency = arg3.Text.ParseExpressionToDouble();
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });

            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Polytropic Efficiency (%)", BaseUnitOperation.PolytropicEfficiency, (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    BaseUnitOperation.PolytropicEfficiency = arg3.Text.ParseExpressionToDouble();
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });

            // Head is entered in the selected distance unit and stored in SI.
            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Adiabatic Head (" + su.distance + ")", SystemsOfUnits.Converter.ConvertFromSI(su.distance, BaseUnitOperation.AdiabaticHead), (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    BaseUnitOperation.AdiabaticHead = SystemsOfUnits.Converter.ConvertToSI(su.distance, arg3.Text.ParseExpressionToDouble());
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });

            UI.Shared.Common.CreateAndAddTextBoxRow(layout, nf, "Polytropic Head (" + su.distance + ")", SystemsOfUnits.Converter.ConvertFromSI(su.distance, BaseUnitOperation.PolytropicHead), (arg3, ev) =>
            {
                if (arg3.Text.IsValidDoubleExpression())
                {
                    arg3.TextColor = Eto.Drawing.SystemColors.ControlText;
                    BaseUnitOperation.PolytropicHead = SystemsOfUnits.Converter.ConvertToSI(su.distance, arg3.Text.ParseExpressionToDouble());
                }
                else
                {
                    arg3.TextColor = Eto.Drawing.Colors.Red;
                }
            });

            var propertiespage = new Eto.Forms.DocumentPage()
            {
                Text = "Properties",
                Content = new Eto.Forms.Scrollable { Content = layout },
                Closable = false
            };

            tabs.Pages.Add(propertiespage);

            var connectionslayout = UI.Shared.Common.GetDefaultContainer();
            // The constructor fills connectionslayout; the editor object itself is not kept.
            new Editors.ConnectionsEditor(this, Owner, connectionslayout);

            var connectionspage = new Eto.Forms.DocumentPage()
            {
                Text = "Connections",
                Content = new Eto.Forms.Scrollable { Content = connectionslayout },
                Closable = false
            };

            tabs.Pages.Add(connectionspage);

            // Only a calculated block gets a Results tab. Its lookups assume both connectors are
            // still attached, as Calculate does.
            if (Calculated)
            {
                // The inlet is the upstream node's outlet stream at the connector's recorded
                // index; the outlet is the downstream node's inlet stream at its recorded index.
                var inputnode = (Node)this.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFrom.Owner;
                var outputnode = (Node)this.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedTo.Owner;

                var inletstr = inputnode.OutletMaterialStreams[this.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFromConnectorIndex];
                var outletstr = outputnode.InletMaterialStreams[this.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedToConnectorIndex];

                // The wrapped operation and both streams are prepared in the same way as in
                // Calculate before their results are shown.
                BaseUnitOperation.SetFlowsheet(Owner.FlowSheet);

                var compressorlayout = new Eto.Forms.TableLayout();

                new UI.Desktop.Editors.Results(BaseUnitOperation, compressorlayout);

                Owner.SetupStreamForCalc(inletstr);
                Owner.SetupStreamForCalc(outletstr);

                var inletlayout = new Eto.Forms.TableLayout();

                new UI.Desktop.Editors.Results(inletstr, inletlayout);

                var outletlayout = new Eto.Forms.TableLayout();

                new UI.Desktop.Editors.Results(outletstr, outletlayout);

                var resultstabs = new Eto.Forms.DocumentControl { AllowReordering = false };

                resultstabs.Pages.Add(new Eto.Forms.DocumentPage()
                {
                    Text = "Compressor",
                    Closable = false,
                    Content = new Eto.Forms.Scrollable { Content = compressorlayout }
                });

                resultstabs.Pages.Add(new Eto.Forms.DocumentPage()
                {
                    Text = "Inlet Stream",
                    Closable = false,
                    Content = new Eto.Forms.Scrollable { Content = inletlayout }
                });

                resultstabs.Pages.Add(new Eto.Forms.DocumentPage()
                {
                    Text = "Outlet Stream",
                    Closable = false,
                    Content = new Eto.Forms.Scrollable { Content = outletlayout }
                });

                var resultspage = new Eto.Forms.DocumentPage()
                {
                    Text = "Results",
                    Content = resultstabs,
                    Closable = false
                };

                tabs.Pages.Add(resultspage);

            }

            f.Content = tabs;

            f.SetFontAndPadding();

            return f;
        }

        /// <summary>
        /// The order of steps matters. The wrapped operation needs a flowsheet and property package
        /// before it runs, the inlet must be calculated before the compressor reads it, and the
        /// outlet must be recalculated after the compressor writes it and before the averages are
        /// taken.
        /// </summary>
        public override void Calculate(object args = null)
        {

            // A fresh energy stream for each run, not connected to anything in the network; it
            // only gives the wrapped compressor somewhere to put its energy result.
            var energystr = new WELNOLIO.UnitOperations.Streams.EnergyStream();

            var inputnode = (Node)this.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFrom.Owner;
            var outputnode = (Node)this.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedTo.Owner;

            var inletstr = inputnode.OutletMaterialStreams[this.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFromConnectorIndex];
            var outletstr = outputnode.InletMaterialStreams[this.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedToConnectorIndex];

            BaseUnitOperation.SetFlowsheet(Owner.FlowSheet);
            BaseUnitOperation.PropertyPackage = Owner.PropertyPackage;

            Owner.SetupStreamForCalc(inletstr);

            inletstr.Calculate();

            // If the wrapped Calculate throws, Calculated stays false, LastUpdated is not
            // refreshed, and the averages below keep their previous values.
            BaseUnitOperation.Calculated = false;
            BaseUnitOperation.Calculate(new object[] { inletstr, outletstr, energystr });
            BaseUnitOperation.LastUpdated = DateTime.Now;
            BaseUnitOperation.Calculated = true;

            Owner.SetupStreamForCalc(outletstr);
            outletstr.Calculate();

            // Simple means of the two ends: an inlet of 1.0e5 and an outlet of 3.0e5 give 2.0e5.
            AveragePressure = (inletstr.GetPressure() + outletstr.GetPressure()) / 2;
            AverageTemperature = (inletstr.GetTemperature() + outletstr.GetTemperature()) / 2;
            // Mass and molar flow come from the inlet stream only, with no averaging.
            MassFlow = inletstr.GetMassFlow();
            MolarFlow = inletstr.GetMolarFlow();
            AverageVolumetricFlow = (inletstr.GetVolumetricFlow() + outletstr.GetVolumetricFlow()) / 2;
        }

        public override string[] GetDefaultProperties()
        {
            // The wrapped operation's default names come first, followed by the five names this
            // block answers itself.
            var vec = BaseUnitOperation.GetDefaultProperties().ToList();
            vec.AddRange(new[] { "Average Pressure", "Average Temperature", "Mass Flow", "Molar Flow", "Average Volumetric Flow" });
            return vec.ToArray();
        }

        public override string[] GetProperties(PropertyType proptype)
        {
            // The property type is ignored, so this returns the same list as GetDefaultProperties.
            var vec = BaseUnitOperation.GetDefaultProperties().ToList();
            vec.AddRange(new[] { "Average Pressure", "Average Temperature", "Mass Flow", "Molar Flow", "Average Volumetric Flow" });
            return vec.ToArray();
        }

        public override object GetPropertyValue(string prop, IUnitsOfMeasure su = null)
        {
            // A null unit system means SI, so the stored SI values come back unchanged.
            if (su == null) su = new WELNOLIO.SharedClasses.SystemsOfUnits.SI();
            switch (prop)
            {
                case "Average Pressure":
                    return AveragePressure.ConvertFromSI(su.pressure);
                case "Average Temperature":
                    return AverageTemperature.ConvertFromSI(su.temperature);
                case "Mass Flow":
                    return MassFlow.ConvertFromSI(su.massflow);
                case "Molar Flow":
                    return MolarFlow.ConvertFromSI(su.molarflow);
                case "Average Volumetric Flow":
                    return AverageVolumetricFlow.ConvertFromSI(su.volumetricFlow);
                default:
                    // Any other name, including an unknown one, is answered by the wrapped
                    // operation in the same unit system.
                    return BaseUnitOperation.GetPropertyValue(prop, su);
            }
        }

        public override string GetPropertyUnit(string prop, IUnitsOfMeasure su = null)
        {
            // Returns unit names that match the conversions GetPropertyValue applies to the same
            // five names.
            if (su == null) su = new WELNOLIO.SharedClasses.SystemsOfUnits.SI();
            switch (prop)
            {
                case "Average Pressure":
                    return su.pressure;
                case "Average Temperature":
                    return su.temperature;
                case "Mass Flow":
                    return su.massflow;
                case "Molar Flow":
                    return su.molarflow;
                case "Average Volumetric Flow":
                    return su.volumetricFlow;
                default:
                    // Units for the wrapped operation's properties come from that operation.
                    return BaseUnitOperation.GetPropertyUnit(prop, su);
            }
        }

    }
}
