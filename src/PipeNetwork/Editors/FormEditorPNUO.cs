using System.Windows.Forms;

namespace WELNOLIO.UnitOperations.PipeNetwork.Editors
{
	/// <summary>
	/// The classic editor window: the unit operation's properties, values and units.
	/// </summary>
	public class FormEditorPNUO : Form
	{
		public PipeNetworkUnitOperation SimObject;

		readonly ListView list = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };

		public FormEditorPNUO()
		{
			list.Columns.Add("Property", 220);
			list.Columns.Add("Value", 140);
			list.Columns.Add("Unit", 80);
			Controls.Add(list);
			Size = new System.Drawing.Size(480, 300);
			Load += (s, e) =>
			{
				Text = "Pipe Network Unit Operation - " + SimObject.GraphicObject?.Tag;
				UpdateInfo();
			};
		}

		/// <summary>
		/// Refills the list with the unit operation's properties.
		/// </summary>
		public void UpdateInfo()
		{
			var su = SimObject.FlowSheet?.FlowsheetOptions.SelectedUnitSystem;
			list.Items.Clear();
			foreach (var p in SimObject.GetDefaultProperties())
			{
				list.Items.Add(new ListViewItem(new[] { p, SimObject.GetPropertyValue(p, su)?.ToString(), SimObject.GetPropertyUnit(p, su) }));
			}
		}
	}
}
