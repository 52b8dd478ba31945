// Stand-in for the host's user interface helpers: UI.Shared.Common (Eto layout rows), the Eto
// editors Results and PipeThermalProfile, and the compressor's performance-curves form
// (Windows Forms).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using WELNOLIO.ExtensionMethods;
using WELNOLIO.Interfaces;
using WELNOLIO.UI.Shared;
using WELNOLIO.UnitOperations.UnitOperations.Auxiliary.Pipe;
using WF = System.Windows.Forms;

namespace WELNOLIO.UI.Shared
{
    /// <summary>Layout helpers: each CreateAndAdd method adds one row to a DynamicLayout.</summary>
    public static class Common
    {
        /// <summary>
        /// Builds editing controls in several ways. The static helpers each add one labelled row to
        /// an Eto DynamicLayout and pass the control with its event to the caller's action. Results
        /// lists each default property's value and unit, formatted with the flowsheet's number
        /// format or G6 without one. PipeThermalProfile writes valid entries straight into the
        /// profile and colours invalid text red. The curves form reads the compressor's flow and
        /// head lists on Load, so simobj must be set before it is shown. On closing, it writes back
        /// only rows with both cells filled, sorted by flow.
        /// </summary>
        static T Row<T>(DynamicLayout layout, string label, T control) where T : Control
        {
            layout.AddRow(new Label { Text = label, VerticalAlignment = VerticalAlignment.Center }, control);
            return control;
        }

        public static DynamicLayout GetDefaultContainer() => new DynamicLayout { Padding = new Padding(10), Spacing = new Size(5, 5) };

        public static Form GetDefaultEditorForm(string title, int width, int height, DynamicLayout content, bool scrollable) =>
            new Form { Title = title, Width = width, Height = height, Content = scrollable ? new Scrollable { Content = content } : (Control)content };

        public static void CreateAndAddEmptySpace(this DynamicLayout layout) => layout.AddRow(new Label());

        public static Button CreateAndAddButtonRow(this DynamicLayout layout, string text, Image image, Action<Button, EventArgs> command)
        {
            var b = new Button { Text = text, Image = image };
            b.Click += (s, e) => command(b, e);
            layout.AddRow(b);
            return b;
        }

        public static DropDown CreateAndAddDropDownRow(this DynamicLayout layout, string label, List<string> options, int selected, Action<DropDown, EventArgs> command)
        {
            var d = new DropDown();
            foreach (var o in options) d.Items.Add(o);
            d.SelectedIndex = selected;
            d.SelectedIndexChanged += (s, e) => command(d, e);
            return Row(layout, label, d);
        }

        public static TextBox CreateAndAddTextBoxRow(this DynamicLayout layout, string numberformat, string label, double value, Action<TextBox, EventArgs> command) =>
            layout.CreateAndAddStringEditorRow(label, value.ToString(numberformat, CultureInfo.InvariantCulture), command);

        public static CheckBox CreateAndAddCheckBoxRow(this DynamicLayout layout, string label, bool value, Action<CheckBox, EventArgs> command)
        {
            var c = new CheckBox { Text = label, Checked = value };
            c.CheckedChanged += (s, e) => command(c, e);
            layout.AddRow(c);
            return c;
        }

        public static void CreateAndAddControlRow(this DynamicLayout layout, Control control) => layout.AddRow(control);

        public static Label CreateAndAddLabelRow(this DynamicLayout layout, string text)
        {
            var l = new Label { Text = text, Font = SystemFonts.Bold() };
            layout.AddRow(l);
            return l;
        }

        public static void CreateAndAddTwoLabelsRow(this DynamicLayout layout, string text1, string text2) => Row(layout, text1, new Label { Text = text2 });

        public static TextBox CreateAndAddStringEditorRow(this DynamicLayout layout, string label, string text, Action<TextBox, EventArgs> command)
        {
            var t = new TextBox { Text = text };
            t.TextChanged += (s, e) => command(t, e);
            return Row(layout, label, t);
        }
    }
}

namespace WELNOLIO.UI.Desktop.Editors
{
    /// <summary>One row per default property: name, value and unit.</summary>
    public class Results
    {
        public Results(ISimulationObject obj, TableLayout container)
        {
            var opt = obj.GetFlowsheet()?.FlowsheetOptions;
            container.Padding = 10;
            container.Spacing = new Size(10, 5);
            foreach (var p in obj.GetDefaultProperties())
            {
                var v = obj.GetPropertyValue(p, opt?.SelectedUnitSystem);
                container.Rows.Add(new TableRow(p, v is double d ? d.ToString(opt?.NumberFormat ?? "G6") : v?.ToString(), obj.GetPropertyUnit(p, opt?.SelectedUnitSystem)));
            }
            container.Rows.Add(new TableRow { ScaleHeight = true });
        }
    }

    /// <summary>Edits a pipe thermal profile: its type, ambient temperature and heat transfer coefficient.</summary>
    public class PipeThermalProfile
    {
        public PipeThermalProfile(ISimulationObject owner, ThermalEditorDefinitions profile, DynamicLayout container)
        {
            var nf = owner.GetFlowsheet()?.FlowsheetOptions.NumberFormat ?? "G6";
            void Number(string label, double value, Action<double> set) => container.CreateAndAddTextBoxRow(nf, label, value, (t, e) =>
            {
                var ok = t.Text.IsValidDoubleExpression();
                t.TextColor = ok ? SystemColors.ControlText : Colors.Red;
                if (ok) set(t.Text.ParseExpressionToDouble());
            });
            container.CreateAndAddDropDownRow("Thermal Profile", new List<string> { "Adiabatic", "Ambient Temperature and HTC" }, (int)profile.Type, (d, e) => profile.Type = (ThermalProfileType)d.SelectedIndex);
            Number("Ambient Temperature (K)", profile.AmbientTemperature, v => profile.AmbientTemperature = v);
            Number("Heat Transfer Coefficient (W/[m2.K])", profile.HeatTransferCoefficient, v => profile.HeatTransferCoefficient = v);
        }
    }
}

namespace WELNOLIO.UnitOperations
{
    /// <summary>Edits the compressor's head-versus-flow curve points.</summary>
    public class EditingForm_CompressorExpander_Curves : WF.Form
    {
        public UnitOperations.Compressor simobj;

        public EditingForm_CompressorExpander_Curves()
        {
            var grid = new WF.DataGridView { Dock = WF.DockStyle.Fill };
            grid.Columns[grid.Columns.Add("flow", "Flow (m3/s)")].ValueType = typeof(double);
            grid.Columns[grid.Columns.Add("head", "Head (m)")].ValueType = typeof(double);
            var ok = new WF.Button { Text = "OK", Dock = WF.DockStyle.Bottom, DialogResult = WF.DialogResult.OK };
            Text = "Performance Curve";
            Controls.Add(grid);
            Controls.Add(ok);
            AcceptButton = ok;
            Load += (s, e) =>
            {
                for (int i = 0; i < simobj.CurveFlow.Count; i++) grid.Rows.Add(simobj.CurveFlow[i], simobj.CurveHead[i]);
            };
            FormClosing += (s, e) =>
            {
                var pts = grid.Rows.Cast<WF.DataGridViewRow>().Where(r => r.Cells[0].Value != null && r.Cells[1].Value != null)
                    .Select(r => new[] { Convert.ToDouble(r.Cells[0].Value), Convert.ToDouble(r.Cells[1].Value) }).OrderBy(p => p[0]).ToList();
                simobj.CurveFlow = pts.Select(p => p[0]).ToList();
                simobj.CurveHead = pts.Select(p => p[1]).ToList();
            };
        }
    }
}
