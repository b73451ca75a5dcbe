/*
 * Window that takes a document address and an optional schema address; Validate clears the results
 * tree and runs a new ValideManager on them, which reports back through the static mainForm that
 * the constructor sets. Each address gets one root in the tree, found again by its key on later
 * reports. The download box sets a static switch on ValideXmlUrlResolver, and the filter buttons
 * open a dialog that works on the filter list.
 */
using System.Windows.Forms;
using System;
using System.Drawing;

namespace Evdelin {
	sealed class MainForm : Form {
		/// <summary>The window the program runs.</summary>
		internal static MainForm mainForm;
		Label labelAddress;
		TextBox textBoxAddress;
		Label labelSchema;
		TextBox textBoxSchema;
		Button buttonValidate;
		CheckBox checkBoxDownload;
		TreeView treeViewResults;
		TextBox textBoxMessages;
		GroupBox groupBoxFilters;
		ListBox listBoxFilters;
		Button buttonAdd;
		Button buttonEdit;
		internal MainForm() {
			mainForm= this;
			InitializeComponent();
		}
		private void InitializeComponent() {
			this.labelAddress = new System.Windows.Forms.Label();
			this.textBoxAddress = new System.Windows.Forms.TextBox();
			this.labelSchema = new System.Windows.Forms.Label();
			this.textBoxSchema = new System.Windows.Forms.TextBox();
			this.buttonValidate = new System.Windows.Forms.Button();
			this.checkBoxDownload = new System.Windows.Forms.CheckBox();
			this.treeViewResults = new System.Windows.Forms.TreeView();
			this.textBoxMessages = new System.Windows.Forms.TextBox();
			this.groupBoxFilters = new System.Windows.Forms.GroupBox();
			this.listBoxFilters = new System.Windows.Forms.ListBox();
			this.buttonAdd = new System.Windows.Forms.Button();
			this.buttonEdit = new System.Windows.Forms.Button();
			this.groupBoxFilters.SuspendLayout();
			this.SuspendLayout();
			// labelAddress
			this.labelAddress.Location = new System.Drawing.Point(12, 15);
			this.labelAddress.Name = "labelAddress";
			this.labelAddress.Size = new System.Drawing.Size(62, 20);
			this.labelAddress.Text = "Address";
			// textBoxAddress
			this.textBoxAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.textBoxAddress.Location = new System.Drawing.Point(80, 12);
			this.textBoxAddress.Name = "textBoxAddress";
			this.textBoxAddress.Size = new System.Drawing.Size(440, 21);
			this.textBoxAddress.TabIndex = 0;
			// labelSchema
			this.labelSchema.Location = new System.Drawing.Point(12, 42);
			this.labelSchema.Name = "labelSchema";
			this.labelSchema.Size = new System.Drawing.Size(62, 20);
			this.labelSchema.Text = "Schema";
			// textBoxSchema
			this.textBoxSchema.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.textBoxSchema.Location = new System.Drawing.Point(80, 39);
			this.textBoxSchema.Name = "textBoxSchema";
			this.textBoxSchema.Size = new System.Drawing.Size(440, 21);
			this.textBoxSchema.TabIndex = 1;
			// buttonValidate
			this.buttonValidate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.buttonValidate.Location = new System.Drawing.Point(530, 10);
			this.buttonValidate.Name = "buttonValidate";
			this.buttonValidate.Size = new System.Drawing.Size(98, 52);
			this.buttonValidate.TabIndex = 2;
			this.buttonValidate.Text = "Validate";
			this.buttonValidate.UseVisualStyleBackColor = true;
			this.buttonValidate.Click += new System.EventHandler(this.ButtonValidateClick);
			// checkBoxDownload
			this.checkBoxDownload.Checked = true;
			this.checkBoxDownload.Location = new System.Drawing.Point(80, 66);
			this.checkBoxDownload.Name = "checkBoxDownload";
			this.checkBoxDownload.Size = new System.Drawing.Size(240, 20);
			this.checkBoxDownload.TabIndex = 3;
			this.checkBoxDownload.Text = "Download missing schemas";
			this.checkBoxDownload.CheckedChanged += new System.EventHandler(this.CheckBoxDownloadCheckedChanged);
			// treeViewResults
			this.treeViewResults.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.treeViewResults.Location = new System.Drawing.Point(12, 92);
			this.treeViewResults.Name = "treeViewResults";
			this.treeViewResults.Size = new System.Drawing.Size(440, 263);
			this.treeViewResults.TabIndex = 4;
			this.treeViewResults.TreeViewNodeSorter = new ValideTreeNodeSorter();
			// groupBoxFilters
			this.groupBoxFilters.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
			this.groupBoxFilters.Controls.Add(this.listBoxFilters);
			this.groupBoxFilters.Controls.Add(this.buttonAdd);
			this.groupBoxFilters.Controls.Add(this.buttonEdit);
			this.groupBoxFilters.Location = new System.Drawing.Point(460, 92);
			this.groupBoxFilters.Name = "groupBoxFilters";
			this.groupBoxFilters.Size = new System.Drawing.Size(168, 263);
			this.groupBoxFilters.TabIndex = 5;
			this.groupBoxFilters.TabStop = false;
			this.groupBoxFilters.Text = "URL filters";
			// listBoxFilters
			this.listBoxFilters.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.listBoxFilters.HorizontalScrollbar = true;
			this.listBoxFilters.Location = new System.Drawing.Point(6, 20);
			this.listBoxFilters.Name = "listBoxFilters";
			this.listBoxFilters.Size = new System.Drawing.Size(156, 197);
			this.listBoxFilters.TabIndex = 0;
			// buttonAdd
			this.buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.buttonAdd.Location = new System.Drawing.Point(6, 227);
			this.buttonAdd.Name = "buttonAdd";
			this.buttonAdd.Size = new System.Drawing.Size(72, 27);
			this.buttonAdd.TabIndex = 1;
			this.buttonAdd.Text = "Add";
			this.buttonAdd.UseVisualStyleBackColor = true;
			this.buttonAdd.Click += new System.EventHandler(this.ButtonFilterClick);
			// buttonEdit
			this.buttonEdit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.buttonEdit.Location = new System.Drawing.Point(90, 227);
			this.buttonEdit.Name = "buttonEdit";
			this.buttonEdit.Size = new System.Drawing.Size(72, 27);
			this.buttonEdit.TabIndex = 2;
			this.buttonEdit.Text = "Edit";
			this.buttonEdit.UseVisualStyleBackColor = true;
			this.buttonEdit.Click += new System.EventHandler(this.ButtonFilterClick);
			// textBoxMessages
			this.textBoxMessages.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.textBoxMessages.Location = new System.Drawing.Point(12, 365);
			this.textBoxMessages.Multiline = true;
			this.textBoxMessages.Name = "textBoxMessages";
			this.textBoxMessages.ReadOnly = true;
			this.textBoxMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxMessages.Size = new System.Drawing.Size(616, 103);
			this.textBoxMessages.TabIndex = 6;
			// MainForm
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(640, 480);
			this.Controls.Add(this.labelAddress);
			this.Controls.Add(this.textBoxAddress);
			this.Controls.Add(this.labelSchema);
			this.Controls.Add(this.textBoxSchema);
			this.Controls.Add(this.buttonValidate);
			this.Controls.Add(this.checkBoxDownload);
			this.Controls.Add(this.treeViewResults);
			this.Controls.Add(this.groupBoxFilters);
			this.Controls.Add(this.textBoxMessages);
			this.AcceptButton = this.buttonValidate;
			this.Name = "MainForm";
			this.Text = "Evdelin";
			this.groupBoxFilters.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		internal void GeneralMessageEventGUI(string message) {
			textBoxMessages.AppendText(message.Replace("\n", Environment.NewLine));
		}
		/// <summary>Adds an entry under the root node of <paramref name="url"/>; <paramref name="error"/> tells an error of the document from a warning.</summary>
		internal void ValidationWarningEventGUI(string url, string message, string type, string line, ValideManager.Severity severity, bool error) {
			TreeNode root= treeViewResults.Nodes[url];
			if (root==null) {
				root= treeViewResults.Nodes.Add(url, url);
			}
			TreeNode node= root.Nodes.Add(type+" "+severity+(line=="" ? "" : " line "+line)+": "+message);
			node.ForeColor= error ? Color.Red : Color.DarkOrange;
			root.Expand();
		}
		void ButtonValidateClick(object sender, EventArgs e) {
			treeViewResults.Nodes.Clear();
			new ValideManager(textBoxAddress.Text).Validate(textBoxSchema.Text);
		}
		void CheckBoxDownloadCheckedChanged(object sender, EventArgs e) {
			ValideXmlUrlResolver.canDownload= checkBoxDownload.Checked;
		}
		void ButtonFilterClick(object sender, EventArgs e) {
			using (Form dialog= new ValideFormDialogFilters(listBoxFilters, sender==buttonEdit)) {
				dialog.ShowDialog(this);
			}
		}
	}
}
