// The start: plays the host's part for the pipe network plug-in on a stand-in flowsheet.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;
using WELNOLIO.Drawing.SkiaSharp;
using WELNOLIO.Drawing.SkiaSharp.GraphicObjects;
using WELNOLIO.Interfaces2;
using WELNOLIO.SharedClasses;
using WELNOLIO.Thermodynamics.PropertyPackages;
using WELNOLIO.Thermodynamics.Streams;
using WELNOLIO.UnitOperations;

static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for the editor that --editor opens.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // The first argument other than "--editor" names the network file. Without one,
        // network.xml beside the executable is used.
        var file = args.FirstOrDefault(a => a != "--editor") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "network.xml");
        var flowsheet = new Flowsheet();
        var package = new PropertyPackage();
        package.AddCompound("Methane", 16.04, 2220, 111.7, 422);
        package.AddCompound("Ethane", 30.07, 1750, 184.6, 544);
        var surface = new GraphicsSurface();

        // Builds a stream with a graphic that has one inlet and one outlet connector. It sets the
        // methane and ethane mass flows, a temperature of 300 K and the given pressure, then
        // calculates the stream and adds it to the flowsheet.
        MaterialStream Stream(string name, double pressure, double methane, double ethane)
        {
            var ms = new MaterialStream { Name = name, PropertyPackage = package };
            ms.GraphicObject = new GraphicObject { Name = name, Tag = name, Owner = ms };
            ms.GraphicObject.CreateConnectors(1, 1);
            ms.GetPhase("Overall").Compounds["Methane"].MassFlow = methane;
            ms.GetPhase("Overall").Compounds["Ethane"].MassFlow = ethane;
            ms.SetTemperature(300);
            ms.SetPressure(pressure);
            ms.Calculate();
            flowsheet.AddObject(ms);
            return ms;
        }

        // Feed at 5e5 Pa carrying 0.9 methane and 0.1 ethane.
        var feed = Stream("FEED", 5e5, 0.9, 0.1);
        // The product starts at 1e5 Pa with no flow; its state afterwards is what the calculation
        // leaves in it.
        var product = Stream("PRODUCT", 1e5, 0, 0);

        // The host creates the plug-in from its type, gives it a graphic with ports and joins the streams.
        var plugin = (IExternalUnitOperation)Activator.CreateInstance(typeof(PipeNetworkUnitOperation));
        var uo = (PipeNetworkUnitOperation)plugin.ReturnInstance(typeof(PipeNetworkUnitOperation).FullName);
        uo.Name = uo.Prefix + "1";
        uo.ComponentName = uo.GetDisplayName();
        uo.PropertyPackage = package;
        uo.GraphicObject = new ExternalUnitOperationGraphic { Name = uo.Name, Tag = uo.Name, Owner = uo, Width = 100, Height = 100 };
        uo.GraphicObject.CreateConnectors(0, 0);
        flowsheet.AddObject(uo);
        // The feed's first output connector feeds the unit operation's first input connector, and
        // the unit operation's first output connector feeds the product.
        surface.ConnectObject(feed.GraphicObject, uo.GraphicObject, 0, 0);
        surface.ConnectObject(uo.GraphicObject, product.GraphicObject, 0, 0);

        // The file's root element is skipped; its child elements are handed over as the unit
        // operation's saved data.
        uo.LoadData(XDocument.Load(file).Root.Elements().ToList());
        Console.WriteLine($"Network objects: {uo.GetPropertyValue("Number of Network Objects")}");

        var png = Path.Combine(Path.GetTempPath(), "pipe-network.png");
        // The 100 by 100 bitmap matches the Width and Height given to the unit operation's
        // graphic.
        using (var bmp = new SKBitmap(100, 100))
        using (var canvas = new SKCanvas(bmp))
        {
            uo.GraphicObject.Draw(canvas);
            using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(png, data.ToArray());
        }
        Console.WriteLine($"Drawing: {png}");

        // With --editor the program opens the edit form and runs the form loop until the form
        // closes, then returns 0 without calculating.
        if (args.Contains("--editor"))
        {
            uo.DisplayEditForm();
            System.Windows.Forms.Application.Run(uo.f);
            return 0;
        }

        try
        {
            uo.Calculate();
            // Calculated is set only after Calculate returns without throwing, and the properties
            // are printed after that.
            uo.Calculated = true;
            foreach (var p in uo.GetDefaultProperties())
                Console.WriteLine($"{p}: {uo.GetPropertyValue(p)}");
            Console.WriteLine($"Product: {product.GetPressure()} Pa, {product.GetTemperature()} K, {product.GetMassFlow()} kg/s");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from the calculation is reported by its message, and the exit code
            // becomes 1.
            Console.WriteLine($"Calculate stopped: {ex.Message}");
            return 1;
        }
    }
}
