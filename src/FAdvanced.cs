/*
 * Collects morph settings in a modal dialog: frame count, frames per second, blend trackbar
 * position and image format index. The public fields start at the controls' own defaults. OK
 * copies the controls into them and closes the dialog, so callers read the fields after it
 * returns. Cancel leaves the frame, rate and blend fields unchanged, but ImageType follows every
 * combo box selection.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Morph2
{
	/// <summary>
	/// FAdvanced -> Defines the advanced options form that lets you set an arbitrary amount of morphs.
	/// </summary>
	public class FAdvanced : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.NumericUpDown nudFrames;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TrackBar trbBlend;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.NumericUpDown nudRate;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox cboImage;
		private System.Windows.Forms.Label label5;

		public int Frames = 1;
		public int FrameRate = 2;
		public int Blend = 10;
		public int ImageType = 1;

		private System.ComponentModel.Container components = null;

		public FAdvanced()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			// Picks the "JPG" entry to match ImageType's starting value of 1. This must follow
			// InitializeComponent, which creates the combo box and its items.
			cboImage.SelectedIndex = this.ImageType;
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.nudFrames = new System.Windows.Forms.NumericUpDown();
			this.label2 = new System.Windows.Forms.Label();
			this.trbBlend = new System.Windows.Forms.TrackBar();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.nudRate = new System.Windows.Forms.NumericUpDown();
			this.label6 = new System.Windows.Forms.Label();
			this.cboImage = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.nudFrames)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.trbBlend)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudRate)).BeginInit();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(80, 144);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 0;
			this.btnOK.Text = "&OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(168, 144);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 1;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(56, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "Frames:";
			// 
			// nudFrames
			// 
			this.nudFrames.Location = new System.Drawing.Point(64, 16);
			this.nudFrames.Maximum = new System.Decimal(new int[] {
																	  1000,
																	  0,
																	  0,
																	  0});
			this.nudFrames.Name = "nudFrames";
			this.nudFrames.Size = new System.Drawing.Size(56, 20);
			this.nudFrames.TabIndex = 3;
			this.nudFrames.Value = new System.Decimal(new int[] {
																	1,
																	0,
																	0,
																	0});
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 23);
			this.label2.TabIndex = 4;
			this.label2.Text = "Blend:";
			// 
			// trbBlend
			// 
			this.trbBlend.Location = new System.Drawing.Point(56, 40);
			this.trbBlend.Name = "trbBlend";
			this.trbBlend.Size = new System.Drawing.Size(184, 45);
			this.trbBlend.TabIndex = 5;
			this.trbBlend.Value = 10;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(64, 72);
			this.label3.Name = "label3";
			this.label3.TabIndex = 6;
			this.label3.Text = "Source";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(144, 72);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(88, 23);
			this.label4.TabIndex = 7;
			this.label4.Text = "Destination";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// nudRate
			// 
			this.nudRate.Location = new System.Drawing.Point(184, 16);
			this.nudRate.Maximum = new System.Decimal(new int[] {
																	30,
																	0,
																	0,
																	0});
			this.nudRate.Minimum = new System.Decimal(new int[] {
																	1,
																	0,
																	0,
																	0});
			this.nudRate.Name = "nudRate";
			this.nudRate.Size = new System.Drawing.Size(48, 20);
			this.nudRate.TabIndex = 14;
			this.nudRate.Value = new System.Decimal(new int[] {
																  2,
																  0,
																  0,
																  0});
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(128, 16);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(56, 23);
			this.label6.TabIndex = 13;
			this.label6.Text = "Per Sec:";
			// 
			// cboImage
			// 
			this.cboImage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboImage.Items.AddRange(new object[] {
														  "BMP",
														  "JPG"});
			this.cboImage.Location = new System.Drawing.Point(64, 104);
			this.cboImage.Name = "cboImage";
			this.cboImage.Size = new System.Drawing.Size(56, 21);
			this.cboImage.TabIndex = 16;
			this.cboImage.SelectedIndexChanged += new System.EventHandler(this.cboImage_SelectedIndexChanged);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 104);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(56, 23);
			this.label5.TabIndex = 17;
			this.label5.Text = "Format:";
			// 
			// FAdvanced
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(258, 176);
			this.ControlBox = false;
			this.Controls.Add(this.label5);
			this.Controls.Add(this.cboImage);
			this.Controls.Add(this.nudRate);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.trbBlend);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.nudFrames);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FAdvanced";
			this.ShowInTaskbar = false;
			this.Text = "Advanced Morphing Options";
			((System.ComponentModel.ISupportInitialize)(this.nudFrames)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.trbBlend)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudRate)).EndInit();
			this.ResumeLayout(false);

		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// Both spinners hold whole numbers (frames 0 to 1000, rate 1 to 30), so the casts lose
			// nothing.
			this.Frames = (int)this.nudFrames.Value;
			this.FrameRate = (int)this.nudRate.Value;
			this.Blend = this.trbBlend.Value;
			this.ImageType = this.cboImage.SelectedIndex;
			this.DialogResult = DialogResult.OK;
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}

		private void cboImage_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.ImageType = this.cboImage.SelectedIndex;
		}
	}
}
