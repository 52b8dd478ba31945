/*
 * A fixed-size Windows Forms dialog that shows the plug-in's name, description and assembly
 * version, with an OK button that Enter also presses.
 */
using System.Windows.Forms;
using WELNOLIO.Interfaces2;

namespace WELNOLIO.UnitOperations.PipeNetwork.Editors
{
	/// <summary>
	/// The About window: name, description and version of the plug-in.
	/// </summary>
	public class FormAbout : Form
	{
		public FormAbout()
		{
			// A new unit operation is created only so that its Name and Description can be read
			// through IExternalUnitOperation.
			var plugin = (IExternalUnitOperation)new PipeNetworkUnitOperation();
			var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
			Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(10), Text = plugin.Name + "\n\n" + plugin.Description + "\n\nVersion " + typeof(PipeNetworkUnitOperation).Assembly.GetName().Version });
			Controls.Add(ok);
			AcceptButton = ok;
			Text = "About " + plugin.Name;
			Size = new System.Drawing.Size(360, 200);
			FormBorderStyle = FormBorderStyle.FixedDialog;
		}
	}
}
