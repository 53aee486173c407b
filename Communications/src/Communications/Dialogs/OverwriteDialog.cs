/*
 * A modal Windows Forms prompt asks whether an existing destination file should be replaced or
 * skipped, or the transfer cancelled. Show can be called from any thread. Off the UI thread it
 * posts itself to ParentForm and blocks on IsFormClosed, then the caller reads the answer from the
 * static Instance. A choice made with the "for all" box is stored per job in AllOverWrite or
 * AllIgnore. The download jobs check those lists before prompting again for the same parent job.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Communications.Job;

namespace Communications.Dialogs
{

    public class OverwriteDialog : Form
    {

        /// <summary>
        /// Must be assigned before the first Show, because Show reads InvokeRequired from it to
        /// pick the thread path.
        /// </summary>
        public static Form ParentForm;
        public bool Overwrite { get; set; } 
        public bool Cancel { get; set; }

        private OverwriteDialog()
        {
            InitializeComponent();
	        Icon = Properties.Resources.icon;
        }

        /// <summary>
        /// Jobs are matched by reference. Replace_Click adds to AllOverWrite and Skip_Click adds to
        /// AllIgnore, and only when the "for all" box is ticked and Job is not null.
        /// </summary>
        public static List<ClientTransferJob> AllOverWrite = new List<ClientTransferJob>();
        public static List<ClientTransferJob> AllIgnore = new List<ClientTransferJob>();
        /// <summary>
        /// Holds the dialog shown most recently. Its Overwrite and Cancel stay false unless a click
        /// handler sets them, so closing the window from the title bar reads as neither replace nor
        /// cancel.
        /// </summary>
        public static OverwriteDialog Instance;
        public static AutoResetEvent IsFormClosed = new AutoResetEvent(false);
        private delegate void ShowForm(string srcname, DateTime srcdate, long srcsize, string destinationPath, DateTime destinationDate, long destinationSize, ClientTransferJob job);
        public static void Show(string srcname, DateTime srcDate, long srcSize, string destinationPath, DateTime destinationDate, long destinationSize, ClientTransferJob job)
        {
            // From a worker thread, the call is re-posted to the UI thread. The worker then blocks
            // until the dialog closes, so Instance holds the answer once this returns. A dialog shown
            // directly on the UI thread also sets the event, with no worker waiting, so it is
            // cleared first.
            if (ParentForm.InvokeRequired)
            {
                IsFormClosed.Reset();
                ParentForm.BeginInvoke(new ShowForm(Show), srcname, srcDate, srcSize, destinationPath, destinationDate, destinationSize, job);
                IsFormClosed.WaitOne();
                return;
            }          
            if (job != null)
            {
                if (AllOverWrite.Contains(job))
                {
                    Instance = new OverwriteDialog() {Overwrite = true};
                }
            }
            // Instance is assigned before ShowDialog, so a worker that wakes after the dialog
            // closes reads this dialog's answer.
            var res = Instance = new OverwriteDialog();
            res.Job = job;
            
            res.lblSourceFileName.Text = "Name: "+srcname;
            // A source date later than the destination date marks the source "(newer)". Equal
            // dates mark neither side.
            res.lblSourceDate.Text = "Date: "+srcDate.ToString()+(srcDate > destinationDate ? "(newer)" : "");
            // Sizes are compared the same way. For example, a 2000-byte source over a 1000-byte
            // destination marks only the source "(larger)".
            res.lblSourceSize.Text = "Size: "+ TransferConnector.Utils.SizeFormat.GetSuffix(srcSize, 1)+(srcSize > destinationSize ? "(larger)" : "");
            
            res.lblDestinationName.Text = "Name: "+ srcname + "("+destinationPath+")";
            res.lblDestinationDate.Text = "Date: "+destinationDate.ToString()+(srcDate < destinationDate ? "(newer)" : "");
            res.lblDestinationSize.Text = "Size: "+TransferConnector.Utils.SizeFormat.GetSuffix(destinationSize, 1) + (srcSize < destinationSize  ? "(larger)" : "");

            // ShowDialog returns only once a handler calls Close. Setting the event afterwards
            // releases the worker waiting in the InvokeRequired branch.
            res.ShowDialog(ParentForm); IsFormClosed.Set();
        }

        public ClientTransferJob Job { get; set; }
        public bool DoForAll { get; set; }

        /// <summary>
        /// Bound to the left panel and to every control inside it, so a click anywhere there means
        /// replace.
        /// </summary>
        private void Replace_Click(object sender, EventArgs e)
        {
            Overwrite = true;
            if (this.cbDoThisForAllConflicts.Checked)
            {
                DoForAll = true;
                if (Job != null) AllOverWrite.Add(Job);
            }
            Close();
        }

        /// <summary>
        /// Bound to the right panel and to all of its child controls, so a click anywhere there
        /// means skip.
        /// </summary>
        private void Skip_Click(object sender, EventArgs e)
        {
            Overwrite = false;
            if (this.cbDoThisForAllConflicts.Checked)
            {
                DoForAll = true;
                if (Job != null) AllIgnore.Add(Job);
            }
            Close();
        }

        private void button3_Click(object sender, EventArgs e)
        {
            Overwrite = false;
            if (this.cbDoThisForAllConflicts.Checked)
            {
                if (Job != null) AllOverWrite.Add(Job);
            }
            Close();
        }

        /// <summary>
        /// Cancel is set without touching Overwrite. A download job reading it marks itself
        /// cancelled. The batch job also still adds the files it has already accepted.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            Cancel = true;
            Close();
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void button1_Enter(object sender, EventArgs e)
        {
        }

        private void pnlReplace_MouseEnter(object sender, EventArgs e)
        {
            pnlReplace.BorderStyle = BorderStyle.Fixed3D;
        }

        private void pnlReplace_MouseLeave(object sender, EventArgs e)
        {
            // MouseLeave also fires when the cursor moves onto a child label. The border is
            // cleared only if the cursor has really left the panel's rectangle.
            if (!pnlReplace.ClientRectangle.Contains(pnlReplace.PointToClient(Cursor.Position)))
                pnlReplace.BorderStyle = BorderStyle.None;
        }

        private void panel2_MouseEnter(object sender, EventArgs e)
        {
            panel2.BorderStyle = BorderStyle.Fixed3D;
        }

        private void panel2_MouseLeave(object sender, EventArgs e)
        {
            if (!panel2.ClientRectangle.Contains(panel2.PointToClient(Cursor.Position)))
                panel2.BorderStyle = BorderStyle.None;
        }

        /// <summary>
        /// Shared by both panels. It draws each child label's text onto the panel at that label's
        /// location, using the label's font and colour.
        /// </summary>
        private void pnlReplace_Paint(object sender, PaintEventArgs e)
        {
            foreach (Control ctrl in ((Panel)sender).Controls)
            {
                if (ctrl is Label label)
                {
                    using (var brush = new SolidBrush(label.ForeColor))
                        e.Graphics.DrawString(label.Text, label.Font, brush, label.Location);
                }   
            }
        }

        #region UI

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes, positions and texts come from the form's resource file. Each child's Click and
        /// MouseEnter are bound to its panel's handlers, so hovering or clicking behaves as if it
        /// happened on the panel.
        /// </summary>
        private void InitializeComponent()
        {
	        var resources = new ComponentResourceManager(typeof(OverwriteDialog));
			this.button4 = new System.Windows.Forms.Button();
			this.pnlReplace = new System.Windows.Forms.Panel();
			this.lblSourceSize = new System.Windows.Forms.Label();
			this.lblSourceDate = new System.Windows.Forms.Label();
			this.lblSourceFileName = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this.lblDestinationSize = new System.Windows.Forms.Label();
			this.lblDestinationDate = new System.Windows.Forms.Label();
			this.lblDestinationName = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.cbDoThisForAllConflicts = new System.Windows.Forms.CheckBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.pnlReplace.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.panel2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// button4
			// 
			resources.ApplyResources(this.button4, "button4");
			this.button4.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button4.Name = "button4";
			this.button4.UseVisualStyleBackColor = true;
			this.button4.Click += new System.EventHandler(this.button4_Click);
			// 
			// pnlReplace
			// 
			resources.ApplyResources(this.pnlReplace, "pnlReplace");
			this.pnlReplace.Controls.Add(this.lblSourceSize);
			this.pnlReplace.Controls.Add(this.lblSourceDate);
			this.pnlReplace.Controls.Add(this.lblSourceFileName);
			this.pnlReplace.Controls.Add(this.label3);
			this.pnlReplace.Controls.Add(this.label2);
			this.pnlReplace.Controls.Add(this.pictureBox1);
			this.pnlReplace.Name = "pnlReplace";
			this.pnlReplace.Click += new System.EventHandler(this.Replace_Click);
			this.pnlReplace.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlReplace_Paint);
			this.pnlReplace.Enter += new System.EventHandler(this.pnlReplace_MouseEnter);
			this.pnlReplace.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			this.pnlReplace.MouseLeave += new System.EventHandler(this.pnlReplace_MouseLeave);
			// 
			// lblSourceSize
			// 
			resources.ApplyResources(this.lblSourceSize, "lblSourceSize");
			this.lblSourceSize.BackColor = System.Drawing.Color.Transparent;
			this.lblSourceSize.Name = "lblSourceSize";
			this.lblSourceSize.Click += new System.EventHandler(this.Replace_Click);
			this.lblSourceSize.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			// 
			// lblSourceDate
			// 
			resources.ApplyResources(this.lblSourceDate, "lblSourceDate");
			this.lblSourceDate.BackColor = System.Drawing.Color.Transparent;
			this.lblSourceDate.Name = "lblSourceDate";
			this.lblSourceDate.Click += new System.EventHandler(this.Replace_Click);
			this.lblSourceDate.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			// 
			// lblSourceFileName
			// 
			resources.ApplyResources(this.lblSourceFileName, "lblSourceFileName");
			this.lblSourceFileName.BackColor = System.Drawing.Color.Transparent;
			this.lblSourceFileName.Name = "lblSourceFileName";
			this.lblSourceFileName.Click += new System.EventHandler(this.Replace_Click);
			this.lblSourceFileName.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.BackColor = System.Drawing.Color.Transparent;
			this.label3.Name = "label3";
			this.label3.Click += new System.EventHandler(this.Replace_Click);
			this.label3.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.BackColor = System.Drawing.Color.Transparent;
			this.label2.Name = "label2";
			this.label2.Click += new System.EventHandler(this.Replace_Click);
			this.label2.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			// 
			// pictureBox1
			// 
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox1.Image = global::Communications.Properties.Resources.Replace;
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Click += new System.EventHandler(this.Replace_Click);
			this.pictureBox1.MouseEnter += new System.EventHandler(this.pnlReplace_MouseEnter);
			// 
			// panel2
			// 
			resources.ApplyResources(this.panel2, "panel2");
			this.panel2.Controls.Add(this.lblDestinationSize);
			this.panel2.Controls.Add(this.lblDestinationDate);
			this.panel2.Controls.Add(this.lblDestinationName);
			this.panel2.Controls.Add(this.label10);
			this.panel2.Controls.Add(this.label11);
			this.panel2.Controls.Add(this.pictureBox2);
			this.panel2.Name = "panel2";
			this.panel2.Click += new System.EventHandler(this.Skip_Click);
			this.panel2.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlReplace_Paint);
			this.panel2.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			this.panel2.MouseLeave += new System.EventHandler(this.panel2_MouseLeave);
			// 
			// lblDestinationSize
			// 
			resources.ApplyResources(this.lblDestinationSize, "lblDestinationSize");
			this.lblDestinationSize.BackColor = System.Drawing.Color.Transparent;
			this.lblDestinationSize.Name = "lblDestinationSize";
			this.lblDestinationSize.Click += new System.EventHandler(this.Skip_Click);
			this.lblDestinationSize.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			// 
			// lblDestinationDate
			// 
			resources.ApplyResources(this.lblDestinationDate, "lblDestinationDate");
			this.lblDestinationDate.BackColor = System.Drawing.Color.Transparent;
			this.lblDestinationDate.Name = "lblDestinationDate";
			this.lblDestinationDate.Click += new System.EventHandler(this.Skip_Click);
			this.lblDestinationDate.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			// 
			// lblDestinationName
			// 
			resources.ApplyResources(this.lblDestinationName, "lblDestinationName");
			this.lblDestinationName.BackColor = System.Drawing.Color.Transparent;
			this.lblDestinationName.Name = "lblDestinationName";
			this.lblDestinationName.Click += new System.EventHandler(this.Skip_Click);
			this.lblDestinationName.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			// 
			// label10
			// 
			resources.ApplyResources(this.label10, "label10");
			this.label10.BackColor = System.Drawing.Color.Transparent;
			this.label10.Name = "label10";
			this.label10.Click += new System.EventHandler(this.Skip_Click);
			this.label10.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			// 
			// label11
			// 
			resources.ApplyResources(this.label11, "label11");
			this.label11.BackColor = System.Drawing.Color.Transparent;
			this.label11.Name = "label11";
			this.label11.Click += new System.EventHandler(this.Skip_Click);
			this.label11.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			// 
			// pictureBox2
			// 
			resources.ApplyResources(this.pictureBox2, "pictureBox2");
			this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox2.Image = global::Communications.Properties.Resources.stopCopy;
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.TabStop = false;
			this.pictureBox2.Click += new System.EventHandler(this.Skip_Click);
			this.pictureBox2.MouseEnter += new System.EventHandler(this.panel2_MouseEnter);
			// 
			// cbDoThisForAllConflicts
			// 
			resources.ApplyResources(this.cbDoThisForAllConflicts, "cbDoThisForAllConflicts");
			this.cbDoThisForAllConflicts.Name = "cbDoThisForAllConflicts";
			this.cbDoThisForAllConflicts.UseVisualStyleBackColor = true;
			// 
			// panel1
			// 
			resources.ApplyResources(this.panel1, "panel1");
			this.panel1.BackColor = System.Drawing.Color.White;
			this.panel1.Controls.Add(this.label4);
			this.panel1.Controls.Add(this.label5);
			this.panel1.Controls.Add(this.cbDoThisForAllConflicts);
			this.panel1.Controls.Add(this.panel2);
			this.panel1.Controls.Add(this.button4);
			this.panel1.Controls.Add(this.pnlReplace);
			this.panel1.Name = "panel1";
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.BackColor = System.Drawing.Color.Transparent;
			this.label4.Name = "label4";
			// 
			// label5
			// 
			resources.ApplyResources(this.label5, "label5");
			this.label5.BackColor = System.Drawing.Color.Transparent;
			this.label5.Name = "label5";
			// 
			// OverwriteDialog
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Highlight;
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OverwriteDialog";
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.pnlReplace.ResumeLayout(false);
			this.pnlReplace.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

        }

		#endregion

		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Panel pnlReplace;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblSourceSize;
        private System.Windows.Forms.Label lblSourceDate;
        private System.Windows.Forms.Label lblSourceFileName;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label lblDestinationSize;
        private System.Windows.Forms.Label lblDestinationDate;
        private System.Windows.Forms.Label lblDestinationName;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.CheckBox cbDoThisForAllConflicts;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
	}
}
