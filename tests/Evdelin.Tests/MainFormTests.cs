/*
 * Drives MainForm directly: result entries into its tree, and filter entries through the dialog
 * its buttons open. Find looks a control up by name at any depth and fails unless exactly one
 * matches.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Evdelin.Tests {
	public sealed class MainFormTests {
		static T Find<T>(Control parent, string name) where T : Control {
			return (T)parent.Controls.Find(name, true).Single();
		}

		[Fact]
		public void ResultsTreeOrdersRootsByAddress() {
			using (MainForm form= new MainForm()) {
				form.ValidationWarningEventGUI("http://b.example/", "second", "HTTP", "", ValideManager.Severity.LACK, false);
				form.ValidationWarningEventGUI("http://a.example/", "first", "HTTP", "3", ValideManager.Severity.OTHER, false);
				form.ValidationWarningEventGUI("http://b.example/", "again", "HTTP", "", ValideManager.Severity.LACK, false);
				TreeView tree= Find<TreeView>(form, "treeViewResults");
				// Roots are expected in address order though b arrived first, and the third call
				// joins the existing b root.
				Assert.Equal(new[] { "http://a.example/", "http://b.example/" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.Equal(2, tree.Nodes[1].Nodes.Count);
				Assert.Equal("HTTP OTHER line 3: first", tree.Nodes[0].Nodes[0].Text);
			}
		}

		/// <summary>Clicks <paramref name="button"/>, then types <paramref name="url"/> into the filter dialog it opens and clicks OK.</summary>
		static void FilterDialog(Button button, string url) {
			// ShowDialog blocks PerformClick until the dialog closes, so a form timer ticking
			// inside the dialog's message loop fills the field and clicks OK once the dialog is
			// visible.
			using (Timer timer= new Timer()) {
				timer.Interval= 50;
				timer.Tick+= delegate {
					Form dialog= Application.OpenForms.OfType<ValideFormDialogFilters>().FirstOrDefault();
					if (dialog!=null && dialog.Visible) {
						timer.Stop();
						Find<TextBox>(dialog, "textBoxFilter").Text= url;
						Find<Button>(dialog, "buttonOK").PerformClick();
					}
				};
				timer.Start();
				button.PerformClick();
			}
		}

		[Fact]
		public void FilterDialogAddsNormalisedOnceAndEditsSelected() {
			using (MainForm form= new MainForm()) {
				form.Show();
				ListBox filters= Find<ListBox>(form, "listBoxFilters");
				Button add= Find<Button>(form, "buttonAdd");
				FilterDialog(add, "HTTP://Z.example");
				FilterDialog(add, "http://z.example/");
				FilterDialog(add, "http://b.example/x");
				// Differently cased and slash-less forms of one address are expected to end as a
				// single normalised entry, with the list kept in order.
				Assert.Equal(new[] { "http://b.example/x", "http://z.example/" }, filters.Items.Cast<string>());
				filters.SelectedIndex= 0;
				FilterDialog(Find<Button>(form, "buttonEdit"), "http://c.example/");
				Assert.Equal(new[] { "http://c.example/", "http://z.example/" }, filters.Items.Cast<string>());
			}
		}
	}
}
