/*
 * Solves a network of sources, sinks, nodes and equipment blocks as one flowsheet unit. Calculate
 * seeds each node's inlet and outlet streams. It packs the unknown source flows or pressures, plus
 * the compound flows of multi-outlet nodes, into a log-scaled variable vector and passes
 * FunctionValue to a Simplex, IPOPT or truncated-Newton optimizer. Each FunctionValue call writes
 * the variables back into node streams, calculates every internal object in the upstream-first
 * order from OrderObjectsForCalculation0, and returns the summed squared mass, pressure and energy
 * residuals. The fields iteration, jacobian, totalerror, preverror, maxP and maxW are shared
 * across those calls, so Calculate resets them before solving. SaveData and LoadData persist the
 * internal objects and their diagram, and graphic objects must be rebuilt before the network
 * objects that own them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using WELNOLIO.Drawing.SkiaSharp;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.DrawingTools.Point;
using WELNOLIO.ExtensionMethods;
using WELNOLIO.GlobalSettings;
using WELNOLIO.Interfaces.Enums;
using WELNOLIO.Interfaces.Enums.GraphicObjects;
using WELNOLIO.MathOps;
using DotNumerics.Optimization;
using WELNOLIO.Thermodynamics.Streams;
using WELNOLIO.Thermodynamics.PropertyPackages;
using WELNOLIO.UI.Shared;
using WELNOLIO.UnitOperations.PipeNetwork;
using WELNOLIO.UnitOperations.PipeNetwork.Blocks;
using WELNOLIO.UnitOperations.PipeNetwork.Classes;
using WELNOLIO.UnitOperations.PipeNetwork.Diagram;
using WELNOLIO.UnitOperations.PipeNetwork.Editors;
using WELNOLIO.UnitOperations.UnitOperations;
using WELNOLIO.UnitOperations.UnitOperations.Auxiliary.Pipe;
using WELNOLIO.XMLSerializer;
using WELNOLIO.Interfaces;
using WELNOLIO.Interfaces2;
using Eto.Forms;
using Eto.Drawing;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using SkiaSharp;
using System.IO;
using WELNOLIO.SharedClasses;
using WELNOLIO.SharedClasses.UnitOperations;
using WELNOLIO.MathOps.MathEx.Optimization;
using Cureos.Numerics;
using WELNOLIO.Support;
using System.Xml.Linq;
using System.Reflection;

namespace WELNOLIO.UnitOperations
{
	/// <summary>
	/// Hosts the inner network and also acts as a single block on the outer flowsheet, where its
	/// own inlet and outlet connectors carry the external material streams.
	/// </summary>
	public class PipeNetworkUnitOperation : UnitOpBaseClass, IExternalUnitOperation
	{
		/// <summary>
		/// Cached diagram icon. Draw builds it on the first call and reuses it afterwards.
		/// </summary>
		SKImage Image;
		/// <summary>
		/// Set from the "Pressure Drop Calculation Model" dropdown by casting the selected index,
		/// so list position n maps to enum value n.
		/// </summary>
		public FlowPackage PipeDefaultPressureDropCorrelation;
		/// <summary>
		/// State shared by the objective evaluations of one solve. totalerror and preverror hold
		/// the current and previous residual sums; mbal, pbal and ebal are its mass, pressure and
		/// energy parts. maxP and maxW scale pressures and mass flows into the solver variables.
		/// minP is the lowest external pressure.
		/// </summary>
		double preverror = 0, totalerror = 0, mbal = 0, pbal = 0, ebal = 0, maxP = 0, minP = 1.0E+20, maxW = 0;
		/// <summary>
		/// Counts objective evaluations outside gradient probing. It drives the progress message
		/// every tenth evaluation and enables the converged shortcut in FunctionValue.
		/// </summary>
		int iteration = 0;
		/// <summary>
		/// True while FunctionGradient is probing, so its extra evaluations neither advance
		/// iteration nor post progress messages.
		/// </summary>
		bool jacobian = false;
		/// <summary>
		/// Internal objects in calculation order. It is built once per Calculate call and walked on
		/// every FunctionValue call.
		/// </summary>
		List<ISimulationObject> orderedlist;

		public GraphicsSurface DiagramSurface;
		/// <summary>
		/// Internal simulation objects keyed by name. LoadData pairs each one with the entry of the
		/// same name in NetworkGraphicObjects.
		/// </summary>
		public Dictionary<string, ISimulationObject> NetworkObjects { get; set; }
		public Dictionary<string, IGraphicObject> NetworkGraphicObjects { get; set; }
		public DiagramControl DiagramEditorControl;
		public ThermalEditorDefinitions GlobalPipeThermalProperties { get; set; }
		public double PipeDefaultPressureTolerance { get; set; } = 10.0;
		public double PipeDefaultTemperatureTolerance { get; set; } = 0.1;
		public int PipeDefaultMaxPressureIterations { get; set; } = 100;
		public int PipeDefaultMaxTemperatureIterations { get; set; } = 100;
		public bool PipeDefaultIncludeEmulsionEffect { get; set; } = false;
		public bool PipeCalculateEquilibrium { get; set; } = true;
		public int PipeCalculateEquilibriumIntervalInSteps { get; set; } = 1;
		public int PipeSlurryViscosityMode { get; set; } = 0;
		public bool OptimizeEquilibriumCalcs { get; set; } = false;

		public bool IsPremium { get; } = true;

		/// <summary>
		/// Only Simplex and IPOPT can be picked in the editor panel; the Newton variants are
		/// reachable only by setting this property directly.
		/// </summary>
		public NetworkSolver Solver { get; set; } = NetworkSolver.Simplex;
		/// <summary>
		/// Compared with the summed squared residual that FunctionValue returns, not with a
		/// per-equation error.
		/// </summary>
		public double SolverRelativeErrorTolerance { get; set; } = 0.0001;
		public int SolverMaxIterations { get; set; } = 1000;

		[NonSerialized, XmlIgnore]
		public FormEditorPNUO f;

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
				return SimulationObjectClass.PhysicalProcesses;
			}
			set
			{
				base.ObjectClass = SimulationObjectClass.PhysicalProcesses;
			}
		}

		string IExternalUnitOperation.Name => "Pipe Network Unit Operation";

		string IExternalUnitOperation.Description => "Pipe Network Unit Operation";

		public string Description => "Pipe Network Unit Operation";

		public string Prefix => "PNET-";

		/// <summary>
		/// Fills ObjectList with one prototype of each block type. AddGraphicObjects borrows these
		/// prototypes, matched by display description, to rebuild connectors of loaded diagram
		/// objects.
		/// </summary>
		public PipeNetworkUnitOperation()
		{
			try
			{
				NetworkObjects = new Dictionary<string, ISimulationObject>();
				NetworkGraphicObjects = new Dictionary<string, IGraphicObject>();
				GlobalPipeThermalProperties = new ThermalEditorDefinitions();
				DiagramSurface = new GraphicsSurface() { NetworkMode = true };
				ObjectList.Add("Source", new Source());
				ObjectList.Add("Sink", new Sink());
				ObjectList.Add("Node", new Node());
				ObjectList.Add("Pipe Segment", new PipeNetwork.Blocks.Pipe());
				ObjectList.Add("Valve", new PipeNetwork.Blocks.Valve());
				ObjectList.Add("Pump", new PipeNetwork.Blocks.Pump());
				ObjectList.Add("Compressor", new PipeNetwork.Blocks.Compressor());
				ObjectList.Add("Separator", new Separator());
				ObjectList.Add("Bridge", new Bridge());
			}
			catch (Exception ex)
			{
				// Any construction error is only written to the console, so the instance is still
				// returned, possibly with some dictionaries unset.
				Console.WriteLine(ex.ToString(), "Error Loading Pipe Network UO");
			}
		}

		public override void PerformPostCalcValidation()
		{
		}

		/// <summary>
		/// Round-trips through JSON, so only members that Newtonsoft serializes reach the copy.
		/// </summary>
		public override object CloneJSON()
		{

			return JsonConvert.DeserializeObject<PipeNetworkUnitOperation>(JsonConvert.SerializeObject(this));

		}

		/// <summary>
		/// Clones through SaveData and LoadData, so the copy also gets the internal network objects
		/// and diagram. It inherits the access-level check in SaveData.
		/// </summary>
		public override object CloneXML()
		{

			var pipenetwork = new PipeNetworkUnitOperation();
			pipenetwork.LoadData(SaveData());
			return pipenetwork;

		}

		/// <summary>
		/// Closes and forgets the editor only when one is open and not yet disposed; otherwise
		/// nothing happens.
		/// </summary>
		public override void CloseEditForm()
		{
			if (f != null)
			{
				if (!f.IsDisposed)
				{
					f.Close();
					f = null;
				}
			}
		}

		/// <summary>
		/// Gives the block ten inlet ports on the left edge and ten outlet ports on the right edge,
		/// spaced at tenths of the height. With h = 50, port 1 sits at y + 5 and port 10 at y + 50,
		/// on the bottom edge.
		/// </summary>
		public void CreateConnectors()
		{
			float w = GraphicObject.Width, h = GraphicObject.Height, x = GraphicObject.X, y = GraphicObject.Y;
			for (int i = 0; i < 10; i++)
			{
				// An existing set of exactly ten ports is only moved and renamed, which keeps
				// stream attachments intact after a resize or move.
				if (GraphicObject.InputConnectors.Count == 10)
				{
					GraphicObject.InputConnectors[i].Position = new WELNOLIO.DrawingTools.Point.Point(x, y + (i + 1) / 10f * h);
					GraphicObject.OutputConnectors[i].Position = new WELNOLIO.DrawingTools.Point.Point(x + w, y + (i + 1) / 10f * h);
					GraphicObject.InputConnectors[i].ConnectorName = "Inlet Port #" + (i + 1);
					GraphicObject.OutputConnectors[i].ConnectorName = "Outlet Port #" + (i + 1);
				}
				else
				{
					var inletport = new ConnectionPoint() { Position = new WELNOLIO.DrawingTools.Point.Point(x, y + (i + 1) / 10f * h), Type = ConType.ConIn, Direction = ConDir.Right, ConnectorName = "Inlet Port #" + (i + 1) };
					GraphicObject.InputConnectors.Add(inletport);
					var outletport = new ConnectionPoint() { Position = new WELNOLIO.DrawingTools.Point.Point(x + w, y + (i + 1) / 10f * h), Type = ConType.ConOut, Direction = ConDir.Right, ConnectorName = "Outlet Port #" + (i + 1) };
					GraphicObject.OutputConnectors.Add(outletport);

				}
			}
			// The block exchanges no energy stream, so its energy connector is switched off.
			GraphicObject.EnergyConnector.Active = false;
		}

		/// <summary>
		/// Shows a new editor when none exists or the old one was disposed, and otherwise brings
		/// the existing one to the front.
		/// </summary>
		public override void DisplayEditForm()
		{
			if (f == null)
			{
				f = new FormEditorPNUO() { SimObject = this };
				f.Tag = "ObjectEditor";
				FlowSheet.DisplayForm(f);
			}
			else if (f.IsDisposed)
			{
				f = new FormEditorPNUO() { SimObject = this };
				f.Tag = "ObjectEditor";
				FlowSheet.DisplayForm(f);
			}
			else
			{
				f.Activate();
			}
		}

		/// <summary>
		/// Paints the embedded icon stretched over the block's rectangle on the SkiaSharp canvas
		/// passed as g.
		/// </summary>
		public void Draw(object g)
		{
			var canvas = (SKCanvas)g;
			if (Image == null)
			{
				// The embedded PNG is written to a temp file through System.Drawing and read back
				// with SKBitmap.Decode; this only happens while Image is still null.
				ImagePath = System.IO.Path.GetTempFileName();
				using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.pipe-network.png"))
				using (var drwBmp = new System.Drawing.Bitmap(res))
					drwBmp.Save(ImagePath);
				using (var fs = new System.IO.FileStream(ImagePath, FileMode.Open))
				{
					using (var bitmap = SKBitmap.Decode(fs))
					{
						Image = SKImage.FromBitmap(bitmap);
					}
				}
			}
			try
			{
				// Removes the temp file. Failures, such as the file being gone already, are
				// swallowed.
				File.Delete(ImagePath);
			}
			catch { }
			using (var paint = new SKPaint()
			{
				IsAntialias = GlobalSettings.Settings.DrawingAntiAlias,
				FilterQuality = SKFilterQuality.High
			})
			{
				canvas.DrawImage(Image, new SKRect(GraphicObject.X, GraphicObject.Y, GraphicObject.X + GraphicObject.Width, GraphicObject.Y + GraphicObject.Height), paint);
			}
		}

		public override string GetDisplayDescription()
		{
			return Description;
		}

		public override string GetDisplayName()
		{
			return "Pipe Network Unit Operation";
		}

		public override string ComponentDescription
		{
			get
			{
				return Description;
			}
			set
			{
			}
		}

		public override object GetIconBitmap()
		{
			return new System.Drawing.Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.pipe-network.png"));
		}

		public override byte[] GetIconBitmapBytes()
		{
			// Copies the embedded icon resource into a byte array.
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WELNOLIO.UnitOperations.PipeNetwork.Resources.pipe-network.png"))
			{
				using (var ms = new MemoryStream())
				{
					stream.CopyTo(ms);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// When true, the next Calculate rebuilds all node streams from the sources and uses wide
		/// solver bounds. Calculate sets it to false after a successful solve, so later runs
		/// warm-start from the previous solution.
		/// </summary>
		public bool InitializeStreams { get; set; } = true;

        /// <summary>
        /// Prototype blocks by display label. They are filled in the constructor and used as
        /// connector templates when loading.
        /// </summary>
        public Dictionary<string, ISimulationObject> ObjectList = new Dictionary<string, ISimulationObject>();

        string ImagePath = "";

        /// <summary>
        /// Builds the outer editor panel: designer, help and about buttons, then a tabbed area for
        /// solver settings, default pipe settings and the default pipe thermal profile.
        /// </summary>
        public void PopulateEditorPanel(object container)
		{
			var su = FlowSheet.FlowsheetOptions.SelectedUnitSystem;
			var nf = FlowSheet.FlowsheetOptions.NumberFormat;

			var layout = (DynamicLayout)container;

			layout.CreateAndAddEmptySpace();
			layout.CreateAndAddEmptySpace();
			layout.CreateAndAddButtonRow("Open Network Designer", null, (sender, e) =>
			{
				// Internal objects are given the outer flowsheet before the designer opens, so the
				// diagram editor can reach units and property data.
				foreach (var item in NetworkObjects.Values)
				{
					item.SetFlowsheet(FlowSheet);
				}
				Application.Instance.Invoke(() =>
				{
					var ctlayout = Common.GetDefaultContainer();
					DiagramEditorControl = new DiagramControl(this);
					ctlayout.Add(DiagramEditorControl);
					var f = Common.GetDefaultEditorForm(GraphicObject.Tag + " - Network Designer", 800, 600, ctlayout, false);
					f.BackgroundColor = Colors.White;
					f.Shown += delegate
					{
						// Zooms to fit 90% of the control size in device pixels. A control of 800
						// by 600 at a DPI scale of 1.5 fits the drawing into 1080 by 810.
						var scalefactor = (float)Settings.DpiScale;
						DiagramSurface.ZoomAll((int)(DiagramEditorControl.Width * 0.9 * scalefactor), (int)(DiagramEditorControl.Height * 0.9 * scalefactor));
						DiagramEditorControl.Invalidate();
					};
					f.Show();
				});
			});
			layout.CreateAndAddEmptySpace();
			layout.CreateAndAddButtonRow("View Help", null, (sender, e) =>
			{
				var url = "http://wiki.example/index.php?title=Pipe_Network_Unit_Operation";
				url.OpenURL();
			});
			layout.CreateAndAddEmptySpace();
			layout.CreateAndAddButtonRow("About", null, (sender, e) =>
			{
				Application.Instance.Invoke(()=> { 
					var frm = new FormAbout();
					frm.ShowDialog();
				});
			});
			layout.CreateAndAddEmptySpace();
			layout.CreateAndAddEmptySpace();

			var doccontrol = new DocumentControl();
			var settingslayout = Common.GetDefaultContainer();
			var pipesettingslayout = Common.GetDefaultContainer();
            var thermallayout = Common.GetDefaultContainer();

            // Any solver other than IPOPT, including the Newton variants, is shown as Simplex.
            int sel = Solver == NetworkSolver.IPOPT ? 1 : 0;
            settingslayout.CreateAndAddDropDownRow("Network Solver", new List<string> { "Simplex", "IPOPT" }, sel, (sender, e) => {
                switch (sender.SelectedIndex)
                {
                    case 0:
                        Solver = NetworkSolver.Simplex;
                        break;
                    case 1:
                        Solver = NetworkSolver.IPOPT;
                        break;
                    default: break;
                }
            });
			settingslayout.CreateAndAddTextBoxRow("N0", "Maximum Iterations", SolverMaxIterations, (arg3, ev) =>
			{
				if (arg3.Text.IsValidDoubleExpression())
				{
					arg3.TextColor = SystemColors.ControlText;
					// The parsed value is truncated to an integer, so 99.7 becomes 99.
					SolverMaxIterations = (int)arg3.Text.ParseExpressionToDouble();
				}
				else
				{
					arg3.TextColor = Colors.Red;
				}
			});
			settingslayout.CreateAndAddTextBoxRow(nf, "Convergence Tolerance", SolverRelativeErrorTolerance, (arg3, ev) =>
			{
				if (arg3.Text.IsValidDoubleExpression())
				{
					arg3.TextColor = SystemColors.ControlText;
					SolverRelativeErrorTolerance = arg3.Text.ParseExpressionToDouble();
				}
				else
				{
					arg3.TextColor = Colors.Red;
				}
			});
			settingslayout.CreateAndAddEmptySpace();
			settingslayout.CreateAndAddEmptySpace();
			settingslayout.CreateAndAddCheckBoxRow("Reinitialize Internal Streams", InitializeStreams, (arg2, ev) =>
			{
				InitializeStreams = arg2.Checked.GetValueOrDefault();
			});
			// List position becomes the FlowPackage value by cast, so this list must stay in the
			// enum's order.
			pipesettingslayout.CreateAndAddDropDownRow("Pressure Drop Calculation Model", new List<string> { "Beggs & Brill", "Lockhart & Martinelli", "Petalas & Aziz" }, (int)PipeDefaultPressureDropCorrelation, (sender, e) =>
			{
				PipeDefaultPressureDropCorrelation = (FlowPackage)sender.SelectedIndex;
			});
			// The tolerance is stored in SI and shown in the user's pressure-difference unit,
			// converted in both directions here.
			pipesettingslayout.CreateAndAddTextBoxRow(nf, "Pressure Convergence Tolerance (" + su.deltaP + ")", SharedClasses.SystemsOfUnits.Converter.ConvertFromSI(su.deltaP, PipeDefaultPressureTolerance), (arg3, ev) =>
			{
				if (arg3.Text.IsValidDoubleExpression())
				{
					arg3.TextColor = SystemColors.ControlText;
					PipeDefaultPressureTolerance = SharedClasses.SystemsOfUnits.Converter.ConvertToSI(su.deltaP, arg3.Text.ParseExpressionToDouble());
				}
				else
				{
					arg3.TextColor = Colors.Red;
				}
			});
			pipesettingslayout.CreateAndAddTextBoxRow(nf, "Temperature Convergence Tolerance (" + su.deltaT + ")", SharedClasses.SystemsOfUnits.Converter.ConvertFromSI(su.deltaT, PipeDefaultTemperatureTolerance), (arg3, ev) =>
			{
				if (arg3.Text.IsValidDoubleExpression())
				{
					arg3.TextColor = SystemColors.ControlText;
					PipeDefaultTemperatureTolerance = SharedClasses.SystemsOfUnits.Converter.ConvertToSI(su.deltaT, arg3.Text.ParseExpressionToDouble());
				}
				else
				{
					arg3.TextColor = Colors.Red;
				}
			});
			pipesettingslayout.CreateAndAddEmptySpace();
			pipesettingslayout.CreateAndAddEmptySpace();
			pipesettingslayout.CreateAndAddCheckBoxRow("Include Joule-Thomson Effect", PipeDefaultIncludeEmulsionEffect, (arg2, ev) =>
			{
				PipeDefaultIncludeEmulsionEffect = arg2.Checked.GetValueOrDefault();
			});
			// The thermal profile editor writes into GlobalPipeThermalProperties and lays itself
			// out in thermallayout, which the third tab wraps in a Scrollable.
			new WELNOLIO.UI.Desktop.Editors.PipeThermalProfile(this, GlobalPipeThermalProperties, thermallayout);

			var settingspage = new DocumentPage() { Text = "Settings", Closable = false, Content = settingslayout };
			var pipesettingspage = new DocumentPage() { Text = "Default Pipe Settings", Closable = false, Content = pipesettingslayout };
			var thermalpage = new DocumentPage() { Text = "Default Pipe Thermal Profile", Closable = false, Content = new Scrollable() { Content = thermallayout } };

			doccontrol.Pages.Add(settingspage);
			doccontrol.Pages.Add(pipesettingspage);
			doccontrol.Pages.Add(thermalpage);

			doccontrol.Height = 400;

			layout.CreateAndAddControlRow(doccontrol);
		}

		public object ReturnInstance(string typename)
		{
			return new PipeNetworkUnitOperation();
		}

		/// <summary>
		/// Refreshes the editor on its UI thread, marshalling the call when made from another
		/// thread.
		/// </summary>
		public override void UpdateEditForm()
		{
			if (f != null)
			{
				if (!f.IsDisposed)
				{
					if (f.InvokeRequired)
					{
						f.UIThreadInvoke(() =>
						{
							f.UpdateInfo();
						});
					}
					else
					{
						f.UpdateInfo();
					}
				}
			}
		}

		/// <summary>
		/// Serializes this object's own properties, then appends a NetworkObjects element and a
		/// NetworkGraphicObjects element. Each holds one child per entry, produced by that entry's
		/// own SaveData.
		/// </summary>
		public override List<XElement> SaveData()
		{
			// Saving is refused with an exception when Initialization reports an access level
			// below 2. Calculate and CloneXML both go through here, so they fail the same way.
			if (Initialization.GetAccessLevel() < 2)
			{
				throw new Exception($"[{ComponentName}] You need a higher level WELNOLIO Patreon subscription to save data from this component. Go to https://patreon.com/examplecreator to upgrade your membership and try again.");
			}

			List<XElement> elements = XMLSerializer.XMLSerializer.Serialize(this);
			var objelement = new XElement("NetworkObjects");
			foreach (var obj in NetworkObjects.Values)
			{
				// Every network object must implement ICustomXMLSerialization, or this cast
				// throws.
				objelement.Add(new XElement("NetworkObject", ((ICustomXMLSerialization)obj).SaveData().ToArray()));
			}
			elements.Add(objelement);
			var ngoelement = new XElement("NetworkGraphicObjects");
			foreach (var obj in NetworkGraphicObjects.Values)
			{
				ngoelement.Add(new XElement("NetworkGraphicObject", ((ICustomXMLSerialization)obj).SaveData().ToArray()));
			}
			elements.Add(ngoelement);
			return elements;
		}

		/// <summary>
		/// Rebuilds the internal network from data written by SaveData. Graphic objects come first,
		/// because each network object finds its graphic object by name.
		/// </summary>
		public override bool LoadData(List<XElement> data)
		{
			XMLSerializer.XMLSerializer.Deserialize(this, data);
			var graphicdata = data.Where(x => x.Name == "NetworkGraphicObjects").FirstOrDefault().Elements().ToList();
			AddGraphicObjects(graphicdata);
			foreach (var xel in data.Where(x => x.Name == "NetworkObjects").FirstOrDefault().Elements().ToList())
			{
				var id = xel.Element("Name").Value;
				ISimulationObject obj = null;
				// The stored type name is resolved and must be a concrete type implementing both
				// ISimulationObject and INetworkObject. Anything else aborts the load with an
				// exception.
				var objtype = Type.GetType(xel.Element("Type").Value);
				if (objtype == null || objtype.IsAbstract || !typeof(ISimulationObject).IsAssignableFrom(objtype) || !typeof(INetworkObject).IsAssignableFrom(objtype))
				{
					throw new Exception($"[{ComponentName}] Invalid network object type: {xel.Element("Type").Value}");
				}
				obj = (ISimulationObject)Activator.CreateInstance(objtype);
				// Matching is by name. A network object without a graphic object of the same name
				// keeps a null GraphicObject and does not load its own stored data.
				var go = NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(x => x.Name == id).FirstOrDefault();
				obj.GraphicObject = go;
				((INetworkObject)obj).Owner = this;
				if (go != null)
				{
					go.Owner = obj;
					((ICustomXMLSerialization)obj).LoadData(xel.Elements().ToList());
				}
				NetworkObjects.Add(obj.Name, obj);
			}
			// Graphic objects with no network object of the same name are dropped from both the
			// dictionary and the drawing surface. A snapshot list is iterated so the dictionary
			// can be changed in the loop.
			foreach (var obj in NetworkGraphicObjects.Values.ToList())
			{
				if (!NetworkObjects.ContainsKey(obj.Name))
				{
					try
					{
						NetworkGraphicObjects.Remove(obj.Name);
					}
					catch { }
					try
					{
						DiagramSurface?.DrawingObjects.Remove(obj);
					}
					catch { }
				}
			}
			return true;
		}

		/// <summary>
		/// Rebuilds diagram objects in three passes over the same XML. First it creates every
		/// object, then it records each attached input's source in the connector name, then it
		/// reconnects outputs using those recorded names.
		/// </summary>
		private void AddGraphicObjects(List<XElement> data)
		{

			GraphicObject obj = null;
			string id = "";

			foreach (XElement xel in data)
			{
				// The type is looked up in the assembly of GraphicObject, and the true argument
				// makes an unknown name throw here.
				var type = typeof(GraphicObject).Assembly.GetType(xel.Element("Type").Value, true);
				if (type != null && (type.IsAbstract || !typeof(GraphicObject).IsAssignableFrom(type)))
				{
					throw new Exception($"[{ComponentName}] Invalid network graphic object type: {xel.Element("Type").Value}");
				}
				if (type != null)
					obj = (GraphicObject)Activator.CreateInstance(type);
				if (obj != null)
				{
					obj.LoadData(xel.Elements().ToList());
					// The prototype with the same display description is linked for a moment so
					// CreateConnectors can build the right ports. It is unlinked again, so the
					// shared prototype keeps no diagram object.
					var template = ObjectList.Values.Where((x) => (x.GetDisplayDescription() == obj.Description)).FirstOrDefault();
					if (template != null)
					{
						obj.Owner = template;
						template.GraphicObject = obj;
						obj.CreateConnectors(0, 0);
						obj.Owner = null;
						template.GraphicObject = null;
					}
					DiagramSurface.DrawingObjects.Add(obj);
					NetworkGraphicObjects.Add(obj.Name, obj);
				}
			}

			// Second pass: each attached input connector is temporarily named
			// "sourceName|sourceConnectorIndex". The output pass reads this back to find which
			// output port fed it.
			foreach (XElement xel in data)
			{
				id = xel.Element("Name").Value;
				if (id != "")
				{
					obj = (GraphicObject)NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(go => go.Name == id).SingleOrDefault();
					if (obj == null)
					{
						obj = (GraphicObject)NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(go => go.Name == xel.Element("Name").Value).SingleOrDefault();
					}
					if (obj != null)
					{
						if (xel.Element("InputConnectors") != null)
						{
							// i follows the position of the stored connector, so stored order must
							// match the order of InputConnectors created in the first pass.
							int i = 0;
							foreach (XElement xel2 in xel.Element("InputConnectors").Elements())
							{
								if (bool.Parse(xel2.Attribute("IsAttached").Value))
								{
									obj.InputConnectors[i].ConnectorName = xel2.Attribute("AttachedFromObjID").Value + "|" + xel2.Attribute("AttachedFromConnIndex").Value;
									obj.InputConnectors[i].Type = ConType.ConIn;
								}
								i++;
							}
						}
					}
				}
			}

			// Third pass: every attached output is joined to its target through
			// DiagramControl.ConnectObject.
			foreach (XElement xel in data)
			{
				id = xel.Element("Name").Value;
				if (id != "")
				{
					obj = (GraphicObject)NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(go => go.Name == id).SingleOrDefault();
					if (obj == null)
					{
						obj = (GraphicObject)NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(go => go.Name == xel.Element("Name").Value).SingleOrDefault();
					}
					if (obj != null)
					{
						if (xel.Element("OutputConnectors") != null)
						{
							foreach (XElement xel2 in xel.Element("OutputConnectors").Elements())
							{
								if (bool.Parse(xel2.Attribute("IsAttached").Value))
								{
									var objToID = xel2.Attribute("AttachedToObjID").Value;
									if (objToID != "")
									{
										var index = -1;
										GraphicObject obj2 = (GraphicObject)NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(go => go.Name == objToID).FirstOrDefault();
										if (obj == null)
										{
											obj2 = (GraphicObject)NetworkGraphicObjects.Values.Cast<IGraphicObject>().Where(go => go.Name == xel.Attribute("AttachedToObjID").Value).FirstOrDefault();
										}
										try
										{
											// Finds the target's input port whose recorded source
											// is this object and parses the source port index
											// after the '|'. For example, if node N1 output 2
											// feeds pipe P1 input 0, P1's port holds "N1|2", so
											// index becomes 2 and the call is ConnectObject(...,
											// N1, P1, 2, 0).
											var inputport = obj2.InputConnectors.Cast<IConnectionPoint>().Where(cp2 => cp2.ConnectorName.Split('|')[0] == obj.Name).FirstOrDefault();
											if (inputport == null)
												inputport = obj2.InputConnectors.Cast<IConnectionPoint>().Where(cp2 => cp2.ConnectorName.Split('|')[0] == xel2.Attribute("AttachedToObjID").Value).FirstOrDefault();
											if (inputport != null)
											{
												// If no recorded port matches, or parsing throws,
												// index stays -1 and is passed on unchanged.
												index = int.Parse(inputport.ConnectorName.Split('|')[1]);
											}
										}
										catch { }
										if (obj != null && obj2 != null)
										{
											DiagramControl.ConnectObject(this, DiagramSurface, obj, obj2, index, int.Parse(xel2.Attribute("AttachedToConnIndex").Value));
										}
									}
								}
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// Binds a stream to this unit's property package and the flowsheet and makes it the
		/// package's current stream. Every cloned stream goes through this before being calculated.
		/// </summary>
		public void SetupStreamForCalc(MaterialStream stream)
		{
			stream.PropertyPackage = (PropertyPackage)PropertyPackage;
			stream.SetFlowsheet(FlowSheet);
			stream.PropertyPackage.CurrentMaterialStream = stream;
		}

		public override string[] GetDefaultProperties()
		{
			return new string[]
			{
				"Status",
				"Number of Network Objects",
				"Mass Balance Residual",
				"Pressure Balance Residual",
				"Energy Balance Residual"
			};
		}

		public override string[] GetProperties(PropertyType proptype)
		{
			return new string[]
			{
				"Status",
				"Number of Network Objects",
				"Mass Balance Residual",
				"Pressure Balance Residual",
				"Energy Balance Residual"
			};
		}

		/// <summary>
		/// "Status" is "Solved" only while Calculated is true, and otherwise falls through to "Not
		/// Solved". Unknown property names return 0.0.
		/// </summary>
		public override object GetPropertyValue(string prop, IUnitsOfMeasure su = null)
		{
			switch (prop)
			{
				case "Status":
					if (Calculated)
						return "Solved";
					else
						break;
				case "Number of Network Objects":
					return NetworkObjects.Count;
				case "Mass Balance Residual":
					return mbal;
				case "Pressure Balance Residual":
					return pbal;
				case "Energy Balance Residual":
					return ebal;
				default:
					return 0.0;
			}
			return "Not Solved";
		}

		public override string GetPropertyUnit(string prop, IUnitsOfMeasure su = null)
		{
			return "";
		}

        /// <summary>
        /// Solves the whole network once. It snapshots state, checks the boundary specs and seeds
        /// node streams. It then builds the bounded variable vector, runs the chosen solver on
        /// FunctionValue, and finally copies the solved boundary streams back to the flowsheet.
        /// </summary>
        public override void Calculate(object args = null)
        {

            // Snapshot of the network taken before any stream is touched. The catch block rebuilds
            // from it if the solver throws.
            List<XElement> networkbackup = SaveData();

			List<List<XElement>> sourcebackups = new List<List<XElement>>();

			// Throws before anything is modified when the number of specs differs from the number
			// of sources plus sinks.
			CheckSpecs();

			var inlets = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Source).Select(x3 => (Source)x3).ToList();
			var outlets = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Sink).Select(x3 => (Sink)x3).ToList();
			var nodes = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Node).Select(x3 => (Node)x3).ToList();

			foreach (Source so in inlets)
			{
				// Each source's flowsheet stream is saved in the same order as inlets, so the
				// catch block can restore it by position.
				sourcebackups.Add(((MaterialStream)FlowSheet.SimulationObjects[so.AssociatedMaterialStream]).SaveData());
			}

			var limits = GetLimits();

			// The highest external pressure or node estimate, and the largest external mass flow,
			// are each widened by 1.5. They become the scales for solver variables, so a highest
			// pressure of 1e6 gives maxP = 1.5e6.
			maxP = limits[0] * 1.5;
			minP = limits[1];
			maxW = limits[2] * 1.5;

			if (InitializeStreams)
			{
				var totalmassflow = 0.0;
				MaterialStream totalinlet = null;
				// Mixes all source streams into one reference stream. Its mass flow is the sum of
				// each source's known or specified flow, so it is a single estimate of total
				// throughput.
				foreach (Source so in inlets)
				{
					var ms = (MaterialStream)FlowSheet.SimulationObjects[so.AssociatedMaterialStream];
					if (totalinlet == null) totalinlet = (MaterialStream)ms.CloneXML();
					else totalinlet = totalinlet.Add(ms, 1.0);
					switch (so.BoundarySpec)
					{
						case BoundarySpecification.Pressure:
						case BoundarySpecification.None:
							totalmassflow += ms.GetMassFlow();
							break;
						case BoundarySpecification.MassFlow:
						case BoundarySpecification.PressureAndMassFlow:
							totalmassflow += so.MassFlowSpec;
							break;
						case BoundarySpecification.MolarFlow:
						case BoundarySpecification.PressureAndMolarFlow:
							// A molar spec is turned into mass with the overall molecular weight
							// divided by 1000. A spec of 500 with weight 18 adds 9.
							totalmassflow += so.MolarFlowSpec / 1000 * ms.GetPhase("Overall").Properties.molecularWeight.GetValueOrDefault();
							break;
						case BoundarySpecification.VolumetricFlow:
						case BoundarySpecification.PressureAndVolumetricFlow:
							totalmassflow += so.VolumetricFlowSpec * ms.GetPhase("Overall").Properties.density.GetValueOrDefault();
							break;
					}
				}

				totalinlet.SetMassFlow(totalmassflow);
				SetupStreamForCalc(totalinlet);
				totalinlet.SpecType = StreamSpec.Pressure_and_Enthalpy;
				totalinlet.Calculate();

				// Every node's stream dictionaries are rebuilt, keyed by connector index, with
				// entries only for attached ports.
				foreach (Node no in nodes)
				{
					no.InletMaterialStreams.Clear();
					no.OutletMaterialStreams.Clear();
					int i = 0;
					foreach (IConnectionPoint cp in no.GraphicObject.InputConnectors)
					{
						if (cp.IsAttached)
						{
							if (cp.AttachedConnector.AttachedFrom.Owner is Source)
							{
								var source = (Source)cp.AttachedConnector.AttachedFrom.Owner;
								var sourcestream = (MaterialStream)FlowSheet.SimulationObjects[source.AssociatedMaterialStream];
								no.InletMaterialStreams.Add(i, (MaterialStream)sourcestream.CloneXML());
							}
							else
							{
								no.InletMaterialStreams.Add(i, (MaterialStream)totalinlet.CloneXML());
							}
							// Nodes not fed by a source start with 1% of the total flow split
							// evenly over their attached inlet ports.
							if (!no.IsConnectedToSource()) no.InletMaterialStreams[i].SetMassFlow(0.01 * totalinlet.GetMassFlow() / no.GetNumberOfAttachedInletPorts());
							// A positive node PressureEstimate wins. Otherwise a node not fed by a
							// source starts at 1.5 times maxP, lowered slightly per port: with
							// maxP 1.5e6, minP 1e5, port 1 and 4 nodes, 2.25e6 − 2500 = 2,247,500.
							if (no.PressureEstimate > 0) no.InletMaterialStreams[i].SetPressure(no.PressureEstimate);
							else if (!no.IsConnectedToSource()) no.InletMaterialStreams[i].SetPressure((maxP*1.5 - (0.1 * i / nodes.Count * minP)));
						}
						i++;
					}
					i = 0;
					foreach (IConnectionPoint cp in no.GraphicObject.OutputConnectors)
					{
						if (cp.IsAttached)
						{
							no.OutletMaterialStreams.Add(i, (MaterialStream)totalinlet.CloneXML());
							no.OutletMaterialStreams[i].SetMassFlow(0.01 * totalinlet.GetMassFlow() / no.GetNumberOfAttachedOutletPorts());
							// Without an estimate, outlet pressure starts at 1.5 times the mixed
							// inlet pressure minus 2% per port index. A pressure of 1e6 at port 2
							// gives 1.46e6.
							if (no.PressureEstimate > 0) no.OutletMaterialStreams[i].SetPressure(no.PressureEstimate);
							else no.OutletMaterialStreams[i].SetPressure(totalinlet.GetPressure() * 1.5 - i * 0.02 * totalinlet.GetPressure());
						}
						i++;
					}
				}
			}
			else
			{
				// On a warm start, the streams from the previous solve are kept and only rebound
				// to the current property package and flowsheet.
				foreach (Node no in nodes)
				{
					foreach (MaterialStream ms in no.InletMaterialStreams.Values)
					{
						SetupStreamForCalc(ms);
					}
					foreach (MaterialStream ms in no.OutletMaterialStreams.Values)
					{
						SetupStreamForCalc(ms);
					}
				}
			}

			// The variable layout built here, first per source, then per compound of each split
			// node outlet, must match the order FunctionValue reads them back. Both loops
			// enumerate NetworkObjects in the same way.
			var vars = new List<double>();
			var varsmin = new List<double>();
			var varsmax = new List<double>();
			foreach (Source so in inlets)
			{
				var ms = (MaterialStream)FlowSheet.SimulationObjects[so.AssociatedMaterialStream];
				// A source must have its first output attached to a node; that node's inlet stream
				// at the attached port is replaced with a fresh clone of the source stream.
				var ninlet = (Node)so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedTo.Owner;
				int i = so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedToConnectorIndex;
				ninlet.InletMaterialStreams[i] = (MaterialStream)ms.CloneXML();
				var s0 = ninlet.InletMaterialStreams[i];
				// Only flow specs are applied here. Pressure specs are applied in FunctionValue,
				// which re-clones the source stream on every evaluation.
				switch (so.BoundarySpec)
				{
					case BoundarySpecification.Pressure:
						break;
					case BoundarySpecification.MassFlow:
						s0.SetMassFlow(so.MassFlowSpec);
						break;
					case BoundarySpecification.MolarFlow:
						s0.SetMolarFlow(so.MolarFlowSpec);
						break;
					case BoundarySpecification.VolumetricFlow:
						s0.SetVolumetricFlow(so.VolumetricFlowSpec);
						break;
					case BoundarySpecification.PressureAndMassFlow:
						s0.SetMassFlow(so.MassFlowSpec);
						break;
					case BoundarySpecification.PressureAndMolarFlow:
						s0.SetMolarFlow(so.MolarFlowSpec);
						break;
					case BoundarySpecification.PressureAndVolumetricFlow:
						s0.SetVolumetricFlow(so.VolumetricFlowSpec);
						break;
					case BoundarySpecification.None:
						break;
				}

				if (InitializeStreams)
				{
					// Each source contributes whatever its spec leaves unknown: mass flow for a
					// pressure spec, pressure for a flow spec, both for None, and nothing for the
					// combined specs. Values are divided by maxW or maxP. A cold start allows 0 to
					// 2 times the start value; for pressure the lower bound is 0.1 times.
					switch (so.BoundarySpec)
					{
						case BoundarySpecification.Pressure:
							vars.Add(s0.GetMassFlow() / maxW);
							varsmin.Add(0.0);
							varsmax.Add(2.0 * s0.GetMassFlow() / maxW);
							break;
						case BoundarySpecification.MassFlow:
						case BoundarySpecification.MolarFlow:
						case BoundarySpecification.VolumetricFlow:
							vars.Add(s0.GetPressure() / maxP);
							varsmin.Add(0.1 * s0.GetPressure() / maxP);
							varsmax.Add(2.0 * s0.GetPressure() / maxP);
							break;
						case BoundarySpecification.None:
							vars.Add(s0.GetMassFlow() / maxW);
							varsmin.Add(0.0);
							varsmax.Add(2.0 * s0.GetMassFlow() / maxW);
							vars.Add(s0.GetPressure() / maxP);
							varsmin.Add(0.1 * s0.GetPressure() / maxP);
							varsmax.Add(2.0 * s0.GetPressure() / maxP);
							break;
					}
				}
				else
				{
					// A warm start only lets each unknown move within 80% to 120% of its previous
					// value.
					switch (so.BoundarySpec)
					{
						case BoundarySpecification.Pressure:
							vars.Add(s0.GetMassFlow() / maxW);
							varsmin.Add(0.8 * s0.GetMassFlow() / maxW);
							varsmax.Add(1.2 * s0.GetMassFlow() / maxW);
							break;
						case BoundarySpecification.MassFlow:
						case BoundarySpecification.MolarFlow:
						case BoundarySpecification.VolumetricFlow:
							vars.Add(s0.GetPressure() / maxP);
							varsmin.Add(0.8 * s0.GetPressure() / maxP);
							varsmax.Add(1.2 * s0.GetPressure() / maxP);
							break;
						case BoundarySpecification.None:
							vars.Add(s0.GetMassFlow() / maxW);
							varsmin.Add(0.8 * s0.GetMassFlow() / maxW);
							varsmax.Add(1.2 * s0.GetMassFlow() / maxW);
							vars.Add(s0.GetPressure() / maxP);
							varsmin.Add(0.8 * s0.GetPressure() / maxP);
							varsmax.Add(1.2 * s0.GetPressure() / maxP);
							break;
					}
				}


				SetupStreamForCalc(s0);

				s0.Calculate();

			}

			foreach (Node no in nodes)
			{
				// A node with several outlets and no sink attached gets one unknown per compound
				// per attached outlet, since its split cannot be fixed by a boundary spec.
				if (!no.IsConnectedToSink() && !no.IsSingleOutlet())
				{
					int i = 0;
					foreach (IConnectionPoint cp in no.GraphicObject.OutputConnectors)
					{
						if (cp.IsAttached)
						{
							foreach (var c in no.OutletMaterialStreams[i].GetPhase("Overall").Compounds.Values)
							{
								if (InitializeStreams)
								{
									// On a cold start each compound flow begins at a tenth of its
									// seeded value. Its scaled bounds are 0 to 1, that is 0 to
									// maxW.
									vars.Add(0.1 * c.MassFlow.GetValueOrDefault() / maxW);
									varsmin.Add(0.0);
									varsmax.Add(1.0);
								}
								else
								{
									vars.Add(c.MassFlow.GetValueOrDefault() / maxW);
									varsmin.Add(0.0);
									varsmax.Add(1.0);
								}
							}
						}
						i++;
					}
				}
			}

			// Variables are searched in log space so they can never turn negative. The 1e-10
			// offset keeps zero finite: a scaled value of 0.4 becomes about −0.916, and a lower
			// bound of 0 becomes about −23.03.
			vars = vars.Select(g => Math.Log(g + 1.0e-10)).ToList();
			varsmin = varsmin.Select(l => Math.Log(l + 1.0e-10)).ToList();
			varsmax = varsmax.Select(u => Math.Log(u + 1.0e-10)).ToList();
			var boundvars = new List<OptBoundVariable>();
			var j = 0;
			foreach (var value in vars)
			{
				boundvars.Add(new OptBoundVariable(value, varsmin[j], varsmax[j]));
				j += 1;
			}

			// Order runs upstream first, derived by walking back from the sinks. Sources and sinks
			// themselves are excluded.
			orderedlist = OrderObjectsForCalculation0();

			// Resetting these before solving keeps FunctionValue from taking its converged
			// shortcut on stale values from an earlier run.
			iteration = 0;

			jacobian = false;

			totalerror = 0.0;
			preverror = 0.0;

			try
			{
				switch (Solver)
				{
					case NetworkSolver.IPOPT:
						// IPOPT receives the log-scaled start values and bounds as plain arrays,
						// while Simplex and TruncatedNewton take the same data as OptBoundVariable
						// objects.
						IPOPTSolver.FindRoots(FunctionValue, vars.ToArray(), SolverMaxIterations, SolverRelativeErrorTolerance, varsmin.ToArray(), varsmax.ToArray());
						break;
					case NetworkSolver.Simplex:
						var smx = new Simplex();
						smx.MaxFunEvaluations = SolverMaxIterations;
						smx.Tolerance = SolverRelativeErrorTolerance;
						smx.ComputeMin(FunctionValue, boundvars.ToArray());
						break;
					// The Newton variants add FunctionGradient. Each gradient costs two objective
					// evaluations per variable, so a vector of 20 variables needs 40 network
					// calculations per gradient.
					case NetworkSolver.NewtonFull:
					case NetworkSolver.NewtonSimplified:
						var trn = new TruncatedNewton();
						trn.MaxFunEvaluations = SolverMaxIterations;
						trn.Tolerance = SolverRelativeErrorTolerance;
						trn.MaximunStep = 0.1;
						trn.ComputeMin(FunctionValue, FunctionGradient, boundvars.ToArray());
						break;
				}
			}
			catch (Exception ex)
			{
				// The network is rebuilt from the snapshot, so the objects of the failed solve go.
				NetworkObjects.Clear();
				NetworkGraphicObjects.Clear();
				DiagramSurface.DrawingObjects.Clear();
				LoadData(networkbackup);
				// Source streams are restored in the same order their snapshots were taken, and
				// the error is then passed on to the caller.
				int c = 0;
				foreach (Source so in inlets)
				{
					((MaterialStream)FlowSheet.SimulationObjects[so.AssociatedMaterialStream]).LoadData(sourcebackups[c]);
					c++;
				}
				throw ex;
			}

			FlowSheet.ShowMessage(GraphicObject.Tag + ": updating inlet material streams...", IFlowsheet.MessageType.Information);

			// Writes the solved inlet stream of each source's node back to the source's flowsheet
			// stream. It is recalculated at pressure and enthalpy and marked calculated.
			foreach (Source so in inlets)
			{
				var ninlet = (Node)so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedTo.Owner;
				int i = so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedToConnectorIndex;
				var nodestream = ninlet.InletMaterialStreams[i];
				var ms = (MaterialStream)FlowSheet.SimulationObjects[so.AssociatedMaterialStream];
				ms.AssignFromPhase(PhaseLabel.Mixture, nodestream);
				ms.SetFlowsheet(FlowSheet);
				ms.PropertyPackage.CurrentMaterialStream = ms;
				ms.SpecType = StreamSpec.Pressure_and_Enthalpy;
				ms.Calculate();
				ms.GraphicObject.Calculated = true;
                
            }

			FlowSheet.ShowMessage(GraphicObject.Tag + ": updating outlet material streams...", IFlowsheet.MessageType.Information);

			// Sink streams receive the solved outlet stream of their feeding node and are set to
			// pressure and enthalpy specs, but are not calculated here.
			foreach (Sink si in outlets)
			{
				var noutlet = (Node)si.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFrom.Owner;
				int i = si.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFromConnectorIndex;
				var nodestream = noutlet.OutletMaterialStreams[i];
				var ms = (MaterialStream)FlowSheet.SimulationObjects[si.AssociatedMaterialStream];
				ms.SetFlowsheet(FlowSheet);
				ms.PropertyPackage.CurrentMaterialStream = ms;
				ms.AssignFromPhase(PhaseLabel.Mixture, nodestream);
				ms.SpecType = StreamSpec.Pressure_and_Enthalpy;
			}

			// A successful solve makes the next Calculate warm-start from these streams with the
			// narrower 80% to 120% bounds.
			InitializeStreams = false;

		}

		/// <summary>
		/// Returns {highest pressure, lowest pressure, largest mass flow} over the outer block's
		/// attached material streams. The highest pressure also considers every node
		/// PressureEstimate. With nothing attached, the lowest pressure stays at 1e20.
		/// </summary>
		double[] GetLimits()
		{
			double maxp = 0.0, minp = 1.0e20, maxm = 0.0;
			foreach (IConnectionPoint cp in GraphicObject.InputConnectors)
			{
				if (cp.IsAttached)
				{
					// Attached outer connectors are assumed to be material streams, since the
					// owner is cast directly.
					var s = (MaterialStream)cp.AttachedConnector.AttachedFrom.Owner;
					if (s.GetPressure() > maxp) maxp = s.GetPressure();
					if (s.GetPressure() < minp) minp = s.GetPressure();
					if (s.GetMassFlow() > maxm) maxm = s.GetMassFlow();
				}
			}
			foreach (IConnectionPoint cp in GraphicObject.OutputConnectors)
			{
				if (cp.IsAttached)
				{
					var s = (MaterialStream)cp.AttachedConnector.AttachedTo.Owner;
					if (s.GetPressure() > maxp) maxp = s.GetPressure();
					if (s.GetPressure() < minp) minp = s.GetPressure();
					if (s.GetMassFlow() > maxm) maxm = s.GetMassFlow();
				}
			}
			foreach (var node in NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Node).Select(x3 => (Node)x3).ToList())
			{
				if (node.PressureEstimate > maxp)
					maxp = node.PressureEstimate;
			}
			return new double[] { maxp, minp, maxm };
		}

		/// <summary>
		/// Objective for every solver. It maps the variables onto boundary and node streams,
		/// calculates the network, and returns the sum of squared node balances and relative
		/// boundary-spec deviations.
		/// </summary>
		public double FunctionValue(double[] vars)
		{

			// A cancelled run gets a huge error instead of an exception, so the optimizer sees a
			// worse point and keeps control.
			if (Settings.TaskCancellationTokenSource.IsCancellationRequested) return 1.0e+20;
			// Once a counted evaluation has fallen below tolerance, later calls return that error
			// without recalculating. From then on FunctionGradient sees equal values and returns
			// zeros.
			if (totalerror < SolverRelativeErrorTolerance && iteration > 0)
			{
				return totalerror;
			}

			var inlets = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Source).Select(x3 => (Source)x3).ToList();
			var outlets = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Sink).Select(x3 => (Sink)x3).ToList();
			var nodes = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Node).Select(x3 => (Node)x3).ToList();

			int j = 0;
			foreach (Source so in inlets)
			{
				var ms = (MaterialStream)FlowSheet.SimulationObjects[so.AssociatedMaterialStream];
				var ninlet = (Node)so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedTo.Owner;
				int i = so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedToConnectorIndex;
				// Each evaluation restarts the source inlet from a fresh clone of the flowsheet
				// stream, so values from earlier evaluations do not build up.
				ninlet.InletMaterialStreams[i] = (MaterialStream)ms.CloneXML();
				var s0 = ninlet.InletMaterialStreams[i];
				switch (so.BoundarySpec)
				{
					case BoundarySpecification.Pressure:
						s0.SetPressure(so.PressureSpec);
						break;
					case BoundarySpecification.MassFlow:
						s0.SetMassFlow(so.MassFlowSpec);
						break;
					case BoundarySpecification.MolarFlow:
						s0.SetMolarFlow(so.MolarFlowSpec);
						break;
					case BoundarySpecification.VolumetricFlow:
						s0.SetVolumetricFlow(so.VolumetricFlowSpec);
						break;
					case BoundarySpecification.PressureAndMassFlow:
						s0.SetPressure(so.PressureSpec);
						s0.SetMassFlow(so.MassFlowSpec);
						break;
					case BoundarySpecification.PressureAndMolarFlow:
						s0.SetPressure(so.PressureSpec);
						s0.SetMolarFlow(so.MolarFlowSpec);
						break;
					case BoundarySpecification.PressureAndVolumetricFlow:
						s0.SetPressure(so.PressureSpec);
						s0.SetVolumetricFlow(so.VolumetricFlowSpec);
						break;
					case BoundarySpecification.None:
						break;
				}

				// Unknowns are applied after the specs and read from vars in the same order
				// Calculate appended them. Each value is Math.Exp(var) times the scale, so var =
				// −0.916 with maxW 15 gives a mass flow of about 6.
				switch (so.BoundarySpec) {
					case BoundarySpecification.Pressure:
						s0.SetMassFlow(Math.Exp(vars[j]) * maxW);
						j += 1;
						break;
					case BoundarySpecification.None:
						s0.SetMassFlow(Math.Exp(vars[j]) * maxW);
						j += 1;
						s0.SetPressure(Math.Exp(vars[j]) * maxP);
						j += 1;
						break;
					case BoundarySpecification.MassFlow:
					case BoundarySpecification.MolarFlow:
					case BoundarySpecification.VolumetricFlow:
						s0.SetPressure(Math.Exp(vars[j]) * maxP);
						j += 1;
						break;
				}

				SetupStreamForCalc(s0);

			}

			foreach (Node no in nodes)
			{
				//IMPORTANT WARNING: Nodes connected to a Source MUST have the Source as the only inlet object!! 
				//A Valve, Pump or Separator object will result in inconsistent results!

				if (no.IsConnectedToSource() && !no.IsSingleInlet())
				{
					// Raised inside the solver call, so Calculate's catch block restores the
					// network and rethrows it.
					throw new Exception(no.GraphicObject.Tag + ": a node connected to a source must have the source as the single inlet object.");
				}

				if (no.IsConnectedToSink() && !no.IsSingleOutlet())
				{
					throw new Exception(no.GraphicObject.Tag + ": a node connected to a sink must have the sink as the single outlet object.");
				}

				// Uses the same condition as in Calculate, so the compound variables line up with
				// the ones created there.
				if (!no.IsConnectedToSink() && !no.IsSingleOutlet())
				{
					var n = 0;
					foreach (IConnectionPoint cp in no.GraphicObject.OutputConnectors)
					{
						if (cp.IsAttached)
						{
							var ms1 = no.OutletMaterialStreams[n];
							var totalmass = 0.0; var totalmolar = 0.0;
							foreach (var c in ms1.GetPhase("Overall").Compounds.Values)
							{
								c.MassFlow = Math.Exp(vars[j]) * maxW;
								// Molar flow is mass flow over molar weight times 1000. A compound
								// flow of 2 with weight 18 gives about 111.1.
								c.MolarFlow = c.MassFlow / c.ConstantProperties.Molar_Weight * 1000;
								totalmass += c.MassFlow.GetValueOrDefault();
								totalmolar += c.MolarFlow.GetValueOrDefault();
								j += 1;
							}
							// Fractions are rebuilt only after every compound flow of this outlet
							// has been set, because totalmass and totalmolar are totals over all of them.
							foreach (var c in ms1.GetPhase("Overall").Compounds.Values)
							{
								c.MassFraction = c.MassFlow / totalmass;
								c.MoleFraction = c.MolarFlow / totalmolar;
							}
							ms1.SetMassFlow(totalmass);
						}
						n++;
					}
				}

			}

			preverror = totalerror;

			totalerror = 0.0;
			mbal = 0.0;
			pbal = 0.0;
			ebal = 0.0;

			// Each object is marked uncalculated, calculated, and marked calculated again. A
			// throwing object is reported, and the previous total error is added to the new total,
			// which raises the result of this point.
			foreach (var obj0 in orderedlist)
			{
				try
				{
					obj0.Calculated = false;
					obj0.GraphicObject.Calculated = false;
					obj0.Calculate();
					obj0.LastUpdated = DateTime.Now;
					obj0.Calculated = true;
					obj0.GraphicObject.Calculated = true;
				}
				catch (Exception ex)
				{
					FlowSheet.ShowMessage(GraphicObject.Tag + $": [{obj0.GraphicObject.Tag}] Error: {ex.Message})", IFlowsheet.MessageType.GeneralError);
					totalerror += preverror;
				}
				FlowSheet.CheckStatus();
			}

			foreach (Node no in nodes)
			{
				// Each node's mass, pressure and energy imbalance enters squared, so signs cancel
				// out and the sum is never negative.
				mbal += Math.Pow(no.GetMassBalance(), 2);
				pbal += Math.Pow(no.GetPressureBalance(), 2);
				ebal += Math.Pow(no.GetEnergyBalance(), 2);
			}

			foreach (Source so in inlets)
			{
				var ninlet = (Node)so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedTo.Owner;
				int i = so.GraphicObject.OutputConnectors[0].AttachedConnector.AttachedToConnectorIndex;
				var ms2 = ninlet.InletMaterialStreams[i];
				// Boundary deviations are relative to the spec. A pressure spec of 2e5 against a
				// computed 1.9e5 adds (0.1e5 / 2e5)² = 0.0025. A spec of zero yields an infinite
				// or NaN term rather than an exception.
				switch (so.BoundarySpec)
				{
					case BoundarySpecification.Pressure:
						pbal += Math.Pow((so.PressureSpec - ms2.GetPressure()) / so.PressureSpec, 2);
						break;
					case BoundarySpecification.MassFlow:
						mbal += Math.Pow((so.MassFlowSpec - ms2.GetMassFlow()) / so.MassFlowSpec, 2);
						break;
					case BoundarySpecification.MolarFlow:
						mbal += Math.Pow((so.MolarFlowSpec - ms2.GetMolarFlow()) / so.MolarFlowSpec, 2);
						break;
					case BoundarySpecification.VolumetricFlow:
						mbal += Math.Pow((so.VolumetricFlowSpec - ms2.GetVolumetricFlow()) / so.VolumetricFlowSpec, 2);
						break;
					case BoundarySpecification.PressureAndMassFlow:
						pbal += Math.Pow((so.PressureSpec - ms2.GetPressure()) / so.PressureSpec, 2);
						mbal += Math.Pow((so.MassFlowSpec - ms2.GetMassFlow()) / so.MassFlowSpec, 2);
						break;
					case BoundarySpecification.PressureAndMolarFlow:
						pbal += Math.Pow((so.PressureSpec - ms2.GetPressure()) / so.PressureSpec, 2);
						mbal += Math.Pow((so.MolarFlowSpec - ms2.GetMolarFlow()) / so.MolarFlowSpec, 2);
						break;
					case BoundarySpecification.PressureAndVolumetricFlow:
						pbal += Math.Pow((so.PressureSpec - ms2.GetPressure()) / so.PressureSpec, 2);
						mbal += Math.Pow((so.VolumetricFlowSpec - ms2.GetVolumetricFlow()) / so.VolumetricFlowSpec, 2);
						break;
				}
			}

			foreach (Sink si in outlets)
			{
				var noutlet = (Node)si.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFrom.Owner;
				int i = si.GraphicObject.InputConnectors[0].AttachedConnector.AttachedFromConnectorIndex;
				var ms2 = noutlet.OutletMaterialStreams[i];
				switch (si.BoundarySpec)
				{
					case BoundarySpecification.Pressure:
						pbal += Math.Pow((si.PressureSpec - ms2.GetPressure()) / si.PressureSpec, 2);
						break;
					case BoundarySpecification.MassFlow:
						mbal += Math.Pow((si.MassFlowSpec - ms2.GetMassFlow()) / si.MassFlowSpec, 2);
						break;
					case BoundarySpecification.MolarFlow:
						mbal += Math.Pow((si.MolarFlowSpec - ms2.GetMolarFlow()) / si.MolarFlowSpec, 2);
						break;
					case BoundarySpecification.VolumetricFlow:
						mbal += Math.Pow((si.VolumetricFlowSpec - ms2.GetVolumetricFlow()) / si.VolumetricFlowSpec, 2);
						break;
					case BoundarySpecification.PressureAndMassFlow:
						pbal += Math.Pow((si.PressureSpec - ms2.GetPressure()) / si.PressureSpec, 2);
						mbal += Math.Pow((si.MassFlowSpec - ms2.GetMassFlow()) / si.MassFlowSpec, 2);
						break;
					case BoundarySpecification.PressureAndMolarFlow:
						pbal += Math.Pow((si.PressureSpec - ms2.GetPressure()) / si.PressureSpec, 2);
						mbal += Math.Pow((si.MolarFlowSpec - ms2.GetMolarFlow()) / si.MolarFlowSpec, 2);
						break;
					case BoundarySpecification.PressureAndVolumetricFlow:
						pbal += Math.Pow((si.PressureSpec - ms2.GetPressure()) / si.PressureSpec, 2);
						mbal += Math.Pow((si.VolumetricFlowSpec - ms2.GetVolumetricFlow()) / si.VolumetricFlowSpec, 2);
						break;
				}
			}

			foreach (Source so in inlets)
			{
				so.Calculated = true;
				so.GraphicObject.Calculated = true;
			}
			foreach (Sink si in outlets)
			{
				si.Calculated = true;
				si.GraphicObject.Calculated = true;
			}

			// Node balances and boundary deviations of this point are added to anything already
			// added by failing objects above.
			totalerror += mbal + pbal + ebal;

			if (!jacobian)
			{
				iteration += 1;
				if (iteration % 10 == 0)
				{
					FlowSheet.ShowMessage(string.Format("{0}: Network Solver iteration #{1}, error: {2} (tolerance: {3})", GraphicObject.Tag, iteration, totalerror, SolverRelativeErrorTolerance), IFlowsheet.MessageType.Information);
					FlowSheet.UpdateInterface();
				}
				FlowSheet.CheckStatus();
			}

			return totalerror;

		}

		/// <summary>
		/// Central-difference gradient with a 1% step relative to each coordinate, or an absolute
		/// 0.01 step where the coordinate is zero. For x = −2 it evaluates at −2.02 and −1.98 and
		/// divides the change by 0.04.
		/// </summary>
		public double[] FunctionGradient(double[] x)
		{
			// Marks probing so the 2n objective calls made here do not advance iteration or print
			// progress.
			jacobian = true;
			double h = 0.01d;
			double[] grad = new double[x.Length];
			double[] xplus = new double[x.Length];
			double[] xminus = new double[x.Length];
			int i;
			double f_plus, f_minus;
			for (i = 0; i <= x.Length - 1; i++)
			{
				int j;
				for (j = 0; j <= x.Length - 1; j++)
				{
					xplus[j] = x[j];
					xminus[j] = x[j];
				}
				if (x[i] != 0d)
				{
					xplus[i] = x[i] * (1d + h);
					xminus[i] = x[i] * (1d - h);
				}
				else
				{
					xplus[i] = x[i] + h;
					xminus[i] = x[i] - h;
				}
				f_plus = FunctionValue(xplus);
				f_minus = FunctionValue(xminus);
				grad[i] = (f_minus - f_plus) / (xminus[i] - xplus[i]);
			}
			jacobian = false;
			return grad;
		}

		/// <summary>
		/// Dense n-by-n Hessian, stored row by row. Row i is the change in the gradient when
		/// coordinate i is moved by ±0.1%, so a coordinate of zero gives a zero step. NaN entries
		/// are replaced with 0. Each row costs two gradients, 4n objective calls.
		/// </summary>
		private double[] FunctionHessian(double[] x)
		{
			double h = 0.001d;
			double[] gplus = null, gminus = null;
			double[] hess = new double[x.Length * x.Length];
			double[] xplus = new double[x.Length];
			double[] xminus = new double[x.Length];
			int j, i, k = 0;
			for (i = 0; i <= x.Length - 1; i++)
			{
				for (j = 0; j <= x.Length - 1; j++)
				{
					// Assumes the initial guesses are scaled to one.
					if (i != j)
					{
						xplus[j] = x[j];
						xminus[j] = x[j];
					}
					else
					{
						xplus[j] = x[j] * (1 + h);
						xminus[j] = x[j] * (1 - h);
					}
				}
				gplus = FunctionGradient(xplus);
				gminus = FunctionGradient(xminus);
				for (j = 0; j <= x.Length - 1; j++)
				{
					hess[k] = (gplus[j] - gminus[j]) / (xplus[i] - xminus[i]);
					if (double.IsNaN(hess[k]))
						hess[k] = 0.0;
					k += 1;
				}
			}
			return hess;
		}

		/// <summary>
		/// Requires the total number of boundary specs to equal the number of sources plus sinks. A
		/// single spec counts 1, a pressure-and-flow pair counts 2, and None counts 0. Example: two
		/// sources and one sink need 3; a PressureAndMassFlow source (2), a None source (0) and a
		/// Pressure sink (1) pass.
		/// </summary>
		void CheckSpecs()
		{

			var inlets = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Source).Select(x3 => (Source)x3).ToList();
			var outlets = NetworkObjects.Values.ToList().Select(x => (INetworkObject)x).Where(x2 => x2.NetworkObjType == NetworkObjectType.Sink).Select(x3 => (Sink)x3).ToList();
			int sourcespecs = 0, sinkspecs = 0;
			foreach (Source so in inlets)
			{
				switch (so.BoundarySpec)
				{
					case BoundarySpecification.Pressure:
					case BoundarySpecification.MassFlow:
					case BoundarySpecification.MolarFlow:
					case BoundarySpecification.VolumetricFlow:
						sourcespecs += 1;
						break;
					case BoundarySpecification.PressureAndMassFlow:
					case BoundarySpecification.PressureAndMolarFlow:
					case BoundarySpecification.PressureAndVolumetricFlow:
						sourcespecs += 2;
						break;
					case BoundarySpecification.None:
						break;
				}
			}
			foreach (Sink si in outlets)
			{
				switch (si.BoundarySpec)
				{
					case BoundarySpecification.Pressure:
					case BoundarySpecification.MassFlow:
					case BoundarySpecification.MolarFlow:
					case BoundarySpecification.VolumetricFlow:
						sinkspecs += 1;
						break;
					case BoundarySpecification.PressureAndMassFlow:
					case BoundarySpecification.PressureAndMolarFlow:
					case BoundarySpecification.PressureAndVolumetricFlow:
						sinkspecs += 2;
						break;
					case BoundarySpecification.None:
						break;
				}
			}
			var diff = (inlets.Count + outlets.Count) - sourcespecs - sinkspecs;
			if (diff < 0)
			{
				throw new Exception("The network is overspecified. Check all Sink and Source specs.");
			}
			else if (diff > 0)
			{
				throw new Exception("The network is underspecified. Check all Sink and Source specs.");
			}

		}

		/// <summary>
		/// Walks forward from all sources level by level along attached outputs and lists the
		/// levels in order. An object reached at more than one level is listed more than once.
		/// Sources and sinks are then removed.
		/// </summary>
		public List<ISimulationObject> OrderObjectsForCalculation()
		{
			var dictionary = new Dictionary<int, List<string>>();
			var objstocalculate = new List<string>();
			int j = 0;
			dictionary.Add(0, new List<string>());
			foreach (ISimulationObject so in NetworkObjects.Values)
			{
				if (so is Source) dictionary[0].Add(so.Name);
			}
			var k = 0;
			do
			{
				j += 1;
				// The walk ends when a level is empty or more than 1000 links have been recorded,
				// which also stops it on loops.
				if (dictionary[j - 1].Count <= 0 || k > 1000)
					break;
				dictionary.Add(j, new List<string>());
				foreach (string nstr1 in dictionary[j - 1])
				{
					foreach (IConnectionPoint cp in NetworkObjects[nstr1].GraphicObject.OutputConnectors)
					{
						if (cp.IsAttached)
						{
							dictionary[j].Add(cp.AttachedConnector.AttachedTo.Name);
							k += 1;
							if (k > 1000) break;
						}
					}
				}
			} while (true);
			j = 0;
			do
			{
				if (!dictionary.ContainsKey(j))
					break;
				foreach (var s in dictionary[j])
					objstocalculate.Add(s);
				j += 1;
			} while (true);
			var objects = new List<ISimulationObject>();
			foreach (string s in objstocalculate)
			{
				if (!(NetworkObjects[s] is Sink) & !(NetworkObjects[s] is Source))
					objects.Add(NetworkObjects[s]);
			}
			return objects;
		}

		/// <summary>
		/// Walks backward from all sinks along attached inputs, one level per step. Levels are then
		/// read from the deepest back to 0, keeping each object at its first, most upstream,
		/// appearance. For source → node A → pipe P → node B → sink, the result is A, P, B.
		/// </summary>
		public List<ISimulationObject> OrderObjectsForCalculation0()
		{
			var objectorder = new Dictionary<int, List<string>>();
			var objectorder2 = new Dictionary<int, List<string>>();
			var objstocalculate = new List<string>();
			int j = 0, lastlevel = 0;
			objectorder.Add(0, new List<string>());
			foreach (ISimulationObject so in NetworkObjects.Values)
			{
				if (so is Sink) objectorder[0].Add(so.Name);
			}
			var k = 0;
			do
			{
				j += 1;
				if (objectorder[j - 1].Count <= 0 || k > 1000)
					break;
				objectorder.Add(j, new List<string>());
				lastlevel = j;
				foreach (string nstr1 in objectorder[j - 1])
				{
					foreach (var cp in NetworkObjects[nstr1].GraphicObject.InputConnectors)
					{
						if (cp.IsAttached)
						{
							objectorder[j].Add(cp.AttachedConnector.AttachedFrom.Name);
							// k counts links recorded. Past 1000, the remaining connectors of the
							// current object are skipped and the walk ends, so a loop of connected
							// objects cannot keep it going.
							k += 1;
							if (k > 1000) break;
						}
					}
				}
			} while (true);
			// Reading from lastlevel down to 0 reverses the walk, so objects feeding others come
			// earlier in the returned list.
			j = lastlevel;
			do
			{
				if (!objectorder.ContainsKey(j))
					break;
				objectorder2.Add(lastlevel - j, new List<string>(objectorder[j].ToArray()));
				foreach (string nstr in objectorder[j])
				{
					if (!objstocalculate.Contains(nstr))
						objstocalculate.Add(nstr);
					else
						objectorder2[lastlevel - j].Remove(nstr);
				}
				j -= 1;
			} while (true);
			var objects = new List<ISimulationObject>();
			foreach (string s in objstocalculate)
			{
				if (!(NetworkObjects[s] is Sink) & !(NetworkObjects[s] is Source))
					objects.Add(NetworkObjects[s]);
			}
			return objects;
		}

		#region IpOpt Delegates

		/// <summary>
		/// Reports the network objective to IPOPT. true signals a successful evaluation.
		/// </summary>
		public bool eval_f(int n, double[] x, bool new_x, out double obj_value)
		{
			obj_value = FunctionValue(x);
			return true;
		}

		/// <summary>
		/// Gives IPOPT the finite-difference gradient from FunctionGradient.
		/// </summary>
		public bool eval_grad_f(int n, double[] x, bool new_x, out double[] grad_f)
		{
			grad_f = FunctionGradient(x);
			return true;
		}

		/// <summary>
		/// There are no general constraints; the problem is bounded only by the variable limits, so
		/// g is empty.
		/// </summary>
		public bool eval_g(int n, double[] x, bool new_x, int m, out double[] g)
		{
			g = new double[] { };
			return true;
		}

		/// <summary>
		/// For each of the m constraints it writes two sparsity entries, at columns i and i + m of
		/// row i, so nele_jac must be at least 2m. Every value is −1.
		/// </summary>
		public bool eval_jac_g(int n, double[] x, bool new_x, int m, int nele_jac, out int[] iRow, out int[] jCol, out double[] values)
		{
			var rows = new int[nele_jac];
			var cols = new int[nele_jac];
			int i;
			for (i = 0; i <= m - 1; i++)
			{
				rows[i] = i;
				rows[i + m] = i;
				cols[i] = i;
				cols[i + m] = i + m;
			}
			iRow = rows;
			jCol = cols;
			var vals = new double[nele_jac];
			for (i = 0; i <= nele_jac - 1; i++)
				vals[i] = -1.0;
			values = vals;
			return true;
		}

		/// <summary>
		/// Values come from FunctionHessian as a full n-by-n array, so nele_hess is expected to
		/// match that length.
		/// </summary>
		public bool eval_h(int n, double[] x, bool new_x, double obj_factor, int m, double[] lambda, bool new_lambda, int nele_hess, out int[] iRow, out int[] jCol, out double[] values)
		{
			int[] rows = new int[nele_hess], cols = new int[nele_hess];
			iRow = rows;
			jCol = cols;
			values = FunctionHessian(x);
			return true;
		}

		public bool intermediate(IpoptAlgorithmMode alg_mod, int iter_count, double obj_value, double inf_pr, double inf_du, double mu, double d_norm, double regularization_size, double alpha_du, double alpha_pr, int ls_trials)
		{

			// Returning false from the IPOPT intermediate callback asks the solver to stop. This
			// happens once the iteration count reaches SolverMaxIterations or the objective falls
			// to the tolerance.
			if (iter_count >= SolverMaxIterations || obj_value <= SolverRelativeErrorTolerance) return false; else return true;

		}

		#endregion

	}
}
