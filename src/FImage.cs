using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.IO;

namespace Morph2
{
	/// <summary>
	/// FImage -> Represents a source or destination image in the morph.
	/// </summary>
	public class FImage : System.Windows.Forms.Form
	{
		public System.Windows.Forms.PictureBox picBx;
		public LineList Lines = new LineList();
		public Vec2 vSelected = null;
		/// <summary>
		/// bHasUI turns on line drawing and mouse editing. Without it the box only shows the image.
		/// </summary>
		public bool bHasUI = false;
		public string sFilename = "";
		private System.ComponentModel.Container components = null;

		public FImage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		public FImage(string sCaption)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.Text = sCaption;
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
			this.picBx = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// picBx
			// 
			this.picBx.Location = new System.Drawing.Point(0, 0);
			this.picBx.Name = "picBx";
			this.picBx.Size = new System.Drawing.Size(296, 248);
			this.picBx.TabIndex = 0;
			this.picBx.TabStop = false;
			this.picBx.Paint += new System.Windows.Forms.PaintEventHandler(this.picBx_Paint);
			this.picBx.MouseMove += new System.Windows.Forms.MouseEventHandler(this.picBx_MouseMove);
			this.picBx.MouseDown += new System.Windows.Forms.MouseEventHandler(this.picBx_MouseDown);
			// 
			// FImage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 245);
			this.ControlBox = false;
			this.Controls.Add(this.picBx);
			this.Name = "FImage";
			this.ShowInTaskbar = false;
			this.Text = "FImage";
			this.Load += new System.EventHandler(this.FImage_Load);
			this.Activated += new System.EventHandler(this.FImage_Activated);
			this.ResumeLayout(false);

		}
		private void FImage_Load(object sender, System.EventArgs e)
		{

		}
		private void FImage_Activated(object sender, System.EventArgs e)
		{

		}
		/// <summary>
		/// LoadImage -> Loads an image from a specified file.
		/// <param name="sFile">The filename to load.
		public void LoadImage(string sFile)
		{
			// A missing file is ignored, and the form keeps its current image and size.
			if (File.Exists(sFile))
			{
				// A copy, since Mono's PictureBox leaves a BMP or JPEG file's own image unpainted.
				Image imFile = Image.FromFile(sFile);
				this.picBx.Image = new Bitmap(imFile);
				imFile.Dispose();
				this.sFilename = sFile;
				//adjust the physical size of the window to fit the image exactly
				Rectangle client0 = this.ClientRectangle;
				Rectangle window0 = this.Bounds;
				Rectangle client1 = this.picBx.ClientRectangle;
				Rectangle host0   = this.picBx.Bounds;
				// Adds the border overhead to the image size, so the client area fits the image
				// exactly. For example, bounds 296 with client 292 and a 400 wide image gives 404.
				this.picBx.Bounds = new Rectangle(
					host0.X, host0.Y, 
					host0.Width  - client1.Width  + this.picBx.Image.Width, 
					host0.Height - client1.Height + this.picBx.Image.Height
					);
				// Read again because the window size below depends on the new box size.
				host0 = this.picBx.Bounds;
				this.Bounds       = new Rectangle(
					window0.X, window0.Y, 
					window0.Width  - client0.Width  + host0.Width, 
					window0.Height - client0.Height + host0.Height
					);
				//that's it
			}
		}
		/// <summary>
		/// SaveImage -> Saves the image to a specified file. Must specify filename with the extension to determine
		/// the correct image format.
		/// <param name="sFile">The filename to save to.
		public bool SaveImage(string sFile)
		{
			// Only the last three characters choose the format. Names shorter than three
			// characters throw. Any other ending, or a window with no image, writes nothing,
			// leaves an existing file as it was and returns false.
			ImageFormat format = null;
			switch(sFile.Substring(sFile.Length-3, 3).ToUpper())
			{
				case "BMP": format = ImageFormat.Bmp; break;
				case "GIF": format = ImageFormat.Gif; break;
				case "PNG": format = ImageFormat.Png; break;
				case "JPG": format = ImageFormat.Jpeg; break;
			}
			if ((format == null) || (this.picBx.Image == null))
			{
				return false;
			}
			if (File.Exists(sFile))
			{
				File.Delete(sFile);
			}
			this.picBx.Image.Save(sFile, format);
			return true;
		}
		/// <summary>
		/// AddLine -> Adds a line to this image's List of lines.
		/// <param name="line">The line to add.
		public void AddLine(Line line)
		{
			this.Lines.Add(line.Clone());
			this.picBx.Refresh();
		}
		/// <summary>
		/// CutLine -> Cuts a line from this image's List.
		/// <param name="i">The index of the line to cut.
		public void CutLine(int i)
		{
			this.Lines.RemoveAt(i);
			this.picBx.Refresh();
		}
		public void Cut()
		{
			if (vSelected != null && bHasUI)
			{
				for (int i = 0; i < this.Lines.Count(); i++)
				{
					int px = (int)this.Lines.Line(i).p.x;
					int py = (int)this.Lines.Line(i).p.y;
					int qx = (int)this.Lines.Line(i).q.x;
					int qy = (int)this.Lines.Line(i).q.y;

					// Positions are compared as truncated integers.
					if (px == vSelected.x && py == vSelected.y)
					{
						((Morph2.FMorph)this.MdiParent).CutLine(i--);
					}
					else
					{
						if (qx == vSelected.x && qy == vSelected.y)
						{
							((Morph2.FMorph)this.MdiParent).CutLine(i--);
						}
					}
				}
			}

			this.vSelected = null;
			this.picBx.Refresh();
		}
		private void picBx_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			if (bHasUI)
			{
				Point p      = new Point(0, 0);
				Point q      = new Point(0, 0);

				for (int i = 0; i < this.Lines.Count(); i++)
				{
					p.X = (int)this.Lines.Line(i).p.x;
					p.Y = (int)this.Lines.Line(i).p.y;
					q.X = (int)this.Lines.Line(i).q.x;
					q.Y = (int)this.Lines.Line(i).q.y;

					e.Graphics.DrawLine(Pens.ForestGreen, p, q);
					e.Graphics.DrawRectangle(Pens.DodgerBlue, p.X - 1, p.Y - 1, 3, 3);
					e.Graphics.DrawRectangle(Pens.DodgerBlue, q.X - 1, q.Y - 1, 3, 3);
				}

				if(vSelected != null)
				{
					// Drawn after the lines so the selected point shows on top.
					e.Graphics.DrawRectangle(Pens.Firebrick, (int)this.vSelected.x - 1, (int)this.vSelected.y - 1, 3, 3);
				}
			}
		}

		private void picBx_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (bHasUI)
			{
				int i;

				if(e.Button == MouseButtons.Left)
				{
					// With a point already selected, a left click ends a new line there. The click
					// then becomes the next start, so clicks chain lines.
					if (vSelected != null)
					{
						Line line = new Line(this.vSelected, new Vec2(e.X, e.Y));
						((Morph2.FMorph)this.MdiParent).AddLine(line);
					}

					vSelected = new Vec2(e.X, e.Y);
				}
				else if (e.Button == MouseButtons.Right)
				{
					for (i = 0; i < this.Lines.Count(); i++)
					{
						if (this.Lines.Line(i).p.Hit(e.X, e.Y))
						{
							this.vSelected = this.Lines.Line(i).p.Clone();
							// Setting i past Count ends the loop. i ends equal to Count only when
							// no endpoint was hit.
							i = (this.Lines.Count() + 1);
						}
						else if (this.Lines.Line(i).q.Hit(e.X, e.Y))
						{
							this.vSelected = this.Lines.Line(i).q.Clone();
							i = (this.Lines.Count() + 1);
						}
					}

					if (i == this.Lines.Count())
					{
						this.vSelected = null;
					}
				}

				this.picBx.Refresh();
				this.Activate();
			}
		}

		private void picBx_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (bHasUI && e.Button == MouseButtons.Right)
			{
				if(this.vSelected != null)
				{
					// Moves every endpoint at the old selected position, so endpoints shared by
					// several lines stay joined.
					for (int i = 0; i < this.Lines.Count(); i++)
					{
						if (this.Lines.Line(i).p.Hit((int)this.vSelected.x, (int)this.vSelected.y))
						{
							this.Lines.Line(i).p.x = e.X;
							this.Lines.Line(i).p.y = e.Y;
						}

						if (this.Lines.Line(i).q.Hit((int)this.vSelected.x, (int)this.vSelected.y))
						{
							this.Lines.Line(i).q.x = e.X;
							this.Lines.Line(i).q.y = e.Y;
						}
					}

					// Updated after the loop, which tests the old position. The selection then
					// tracks the cursor for the next move.
					this.vSelected.x = e.X;
					this.vSelected.y = e.Y;

					this.picBx.Refresh();
				}
			}
		}
	}
}
