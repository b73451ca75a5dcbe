/*
 * Modal dialog that adds a URL filter to the caller's ListBox or edits the selected one. OK
 * normalizes the text to an absolute URL, writes it into the list without duplicates, re-sorts the
 * list and closes.
 */
using System.Windows.Forms;
using System;
using System.Drawing;

namespace Evdelin {
	sealed class ValideFormDialogFilters : Form {
		readonly ListBox listBox;
		readonly bool edit;
		Button buttonOK;
		Button buttonCancel;
		TextBox textBoxFilter;
		GroupBox groupBoxFilter;
		public ValideFormDialogFilters(ListBox listBox, bool edit) {
			this.listBox= listBox;
			// Edit mode holds only when an item is actually selected, so passing true with no
			// selection opens the dialog in add mode.
			this.edit= edit= (edit && listBox.SelectedIndex>=0 && listBox.SelectedItem!=null);
			InitializeComponent();
			if (edit) {
				groupBoxFilter.Text= "Edit filter";
				textBoxFilter.Text= listBox.Items[listBox.SelectedIndex].ToString();
			}
		}
		private void InitializeComponent() {
			this.groupBoxFilter = new System.Windows.Forms.GroupBox();
			this.textBoxFilter = new System.Windows.Forms.TextBox();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.groupBoxFilter.SuspendLayout();
			this.SuspendLayout();
			// groupBoxFilter
			this.groupBoxFilter.Controls.Add(this.textBoxFilter);
			this.groupBoxFilter.Location = new System.Drawing.Point(12, 12);
			this.groupBoxFilter.Name = "groupBoxFilter";
			this.groupBoxFilter.Size = new System.Drawing.Size(290, 71);
			this.groupBoxFilter.TabIndex = 0;
			this.groupBoxFilter.TabStop = false;
			this.groupBoxFilter.Text = "Add new filter";
			this.groupBoxFilter.UseCompatibleTextRendering = true;
			// textBoxFilter
			this.textBoxFilter.Location = new System.Drawing.Point(6, 20);
			this.textBoxFilter.MaxLength = 1024;
			this.textBoxFilter.Name = "textBoxFilter";
			this.textBoxFilter.Size = new System.Drawing.Size(278, 21);
			this.textBoxFilter.TabIndex = 0;
			// buttonCancel
			this.buttonCancel.Location = new System.Drawing.Point(18, 89);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(83, 37);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseCompatibleTextRendering = true;
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.ButtonCancelClick);
			// buttonOK
			this.buttonOK.Location = new System.Drawing.Point(204, 89);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(83, 37);
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseCompatibleTextRendering = true;
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new System.EventHandler(this.ButtonOKClick);
			// ValideFormDialogFilters
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(314, 155);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.groupBoxFilter);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ValideFormDialogFilters";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ValideXHTML : Filter";
			this.groupBoxFilter.ResumeLayout(false);
			this.groupBoxFilter.PerformLayout();
			this.ResumeLayout(false);
		}
		
		internal static string AcceptURL(string url) {
			Uri parsed;
			if (Uri.TryCreate(url, UriKind.Absolute, out parsed)) {
				return parsed.AbsoluteUri;
			} else {
				MessageBox.Show("The filter must be a valid URL", "ValideXHTML - Invalid filter", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
		}
		void ButtonCancelClick(object sender, EventArgs e) {
			Close();
		}
		void ButtonOKClick(object sender, EventArgs e) {
			string url= AcceptURL(textBoxFilter.Text);
			if (url==null)
				return;
			textBoxFilter.Text= url;
			listBox.BeginUpdate();
			if (edit) {
				int index= listBox.Items.IndexOf(textBoxFilter.Text);
				if (index<0 || index==listBox.SelectedIndex) {
					listBox.Items[listBox.SelectedIndex]= textBoxFilter.Text;
				} else {
					// The new URL already exists at another index, so the edited entry is dropped
					// instead of being duplicated.
					listBox.Items.RemoveAt(listBox.SelectedIndex);
				}
			} else {
				if (!listBox.Items.Contains(textBoxFilter.Text)) {
					listBox.Items.Add(textBoxFilter.Text);
				}
			}
			// Toggling Sorted sorts the current items once, then leaves later additions in
			// insertion order.
			listBox.Sorted= true;
			listBox.Sorted= false;
			listBox.EndUpdate();
			Close();
		}
	}
}
