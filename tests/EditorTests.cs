/*
 * Exercises the pipe network's user interface. The classic edit form is opened, refreshed after an
 * object is added, and closed, and the about box is shown. The unit operation's and a compressor
 * block's graphics are drawn onto a bitmap whose pixels are then sampled. Each icon is checked
 * both as a 64-pixel-wide bitmap and as PNG bytes.
 */
using System.Linq;
using System.Windows.Forms;
using SkiaSharp;
using WELNOLIO.UnitOperations.PipeNetwork.Blocks;
using WELNOLIO.UnitOperations.PipeNetwork.Editors;
using Xunit;

namespace PipeNetwork.Tests
{
    public class EditorTests
    {
        /// <summary>
        /// Reads the second column of the row whose first column is the property name, in the
        /// form's only list view; Single throws, and so fails the test, when there is no list view
        /// or several, or when the property has no row or more than one.
        /// </summary>
        static string Row(Form f, string property) =>
            f.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text == property).SubItems[1].Text;

        [Fact]
        public void TheClassicEditorShowsRefreshesAndClosesAndAboutOpens()
        {
            var rig = NetworkTests.PipeChain(4e5).rig;
            rig.Uo.DisplayEditForm();
            var form = rig.Uo.f;
            // Lets the newly shown form handle its queued window messages before its visibility is
            // checked.
            Application.DoEvents();
            Assert.True(form.Visible);
            // The pipe chain holds five objects (source, node, pipe, node and sink); the node
            // added next makes six, which the list shows after UpdateEditForm.
            Assert.Equal("5", Row(form, "Number of Network Objects"));
            rig.Add<Node>("Node");
            rig.Uo.UpdateEditForm();
            Assert.Equal("6", Row(form, "Number of Network Objects"));
            rig.Uo.CloseEditForm();
            Assert.True(form.IsDisposed);
            // Closing disposes the form and clears the unit operation's reference to it.
            Assert.Null(rig.Uo.f);
            using (var about = new FormAbout())
            {
                about.Show();
                Assert.Contains("Pipe Network Unit Operation", string.Join(" ", about.Controls.Cast<Control>().Select(c => c.Text)));
            }
        }

        [Fact]
        public void DrawPaintsTheIconsIntoTheirBoxesAndTheIconsAreServed()
        {
            var rig = new Rig();
            var comp = rig.Add<Compressor>("Compressor");
            comp.GraphicObject.X = comp.GraphicObject.Y = 140;
            using (var bmp = new SKBitmap(200, 200))
            using (var canvas = new SKCanvas(bmp))
            {
                // A black background, so any white pixel must have been painted by one of the two
                // drawings.
                canvas.Clear(SKColors.Black);
                rig.Uo.GraphicObject.Draw(canvas);
                comp.GraphicObject.Draw(canvas);
                canvas.Flush();
                // Three sampled points must have been painted by the drawings, and the last must
                // keep the background.
                Assert.Equal(SKColors.White, bmp.GetPixel(50, 50));
                Assert.Equal(SKColors.White, bmp.GetPixel(160, 160));
                Assert.Equal(SKColors.White, bmp.GetPixel(160, 125));
                Assert.Equal(SKColors.Black, bmp.GetPixel(120, 50));
            }
            foreach (var obj in new WELNOLIO.SharedClasses.UnitOperations.BaseClass[] { rig.Uo, comp, rig.Add<Node>("Node") })
            {
                Assert.Equal(64, ((System.Drawing.Bitmap)obj.GetIconBitmap()).Width);
                // The first four bytes of the PNG file signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, obj.GetIconBitmapBytes().Take(4));
            }
        }
    }
}
