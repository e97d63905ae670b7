/*
 * Hosts the source and destination image windows of a line-based image morph as MDI children, and
 * keeps their line lists paired by index so that line i of one window matches line i of the other.
 * File handling saves and loads a sectioned text format that stores both image paths and both line
 * lists. Each morph run interpolates the lines for every frame, warps and blends the pixels into
 * an interpolated window, and writes each frame to disk under a name built from the source image
 * path, the frame number and the chosen extension. Playback and AVI export find those frames again
 * by probing the numbered names until one is missing. Frame count, frame rate and image extension
 * are kept in an XML options file next to the executable, read in the constructor and written
 * again whenever the advanced dialog is accepted or the form is disposed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace Morph2
{
  public class FMorph : System.Windows.Forms.Form
  {
    /// <summary>
    /// These strings are written as section markers in the morph file and matched exactly when it
    /// is read back, so changing one breaks loading of files saved earlier; the first three also
    /// serve as window captions.
    /// </summary>
    private const string C_SOURCE = "Source";
    private const string C_DESTINATION = "Destination";
    private const string C_INTERPOLATED = "Interpolated";
    private const string C_SOURCE_IMG = "Source Image";
    private const string C_DESTINATION_IMG = "Destination Image";
    /// <summary>
    /// Save compares the current name against this value, and a match makes it prompt for a name
    /// instead of overwriting.
    /// </summary>
    private const string C_DEFAULT_FILENAME = "untitled.mrf";
    private const string C_OPTIONS_FILENAME = "options.xml";
    private MainMenu mainMenu1;
    private MenuItem menuFile;
    private MenuItem menuFileExit;
    private MenuItem menuEdit;
    private MenuItem menuEditCut;
    private MenuItem menuEditCopy;
    private MenuItem menuEditPaste;
    private MenuItem menuMorph;
    private MenuItem menuHelp;
    private MenuItem menuHelpAbout;
    /// <summary>
    /// The source and destination windows are created in loadChildren when the form loads and are
    /// recreated by New; the interpolated window (frmINT) exists only after initINT has run.
    /// </summary>
    private FImage frmSRC, frmDST = null;
    private string sFileName = C_DEFAULT_FILENAME;
    /// <summary>
    /// Playback handshake: each timer tick clears this flag, and the play loop sets it again after
    /// showing each frame.
    /// </summary>
    private bool bPaused = true;
    /// <summary>
    /// Frames per second, used for the playback timer interval and passed to the AVI writer.
    /// </summary>
    private uint iFrameRate = 8;
    private int iFrames = 1;
    /// <summary>
    /// Appended to the numbered frame names when frames are written, played or exported, so all
    /// three must use the same value.
    /// </summary>
    private string sImageExt = ".jpg";
    private Options dsOptions = new Options();
    private MenuItem menuFileOpen;
    private MenuItem menuFileSaveAs;
    private MenuItem menuMorphSimple;
    private MenuItem menuMorphAdvanced;
    private MenuItem menuFileNew;
    private MenuItem menuFileSave;
    private MenuItem menuItem1;
    private MenuItem menuMorphBlend;
    private MenuItem menuMorphDistort;
    private MenuItem menuMorphPlay;
    private MenuItem menuFileLoadImage;
    private MenuItem menuFileSaveImage;
    private MenuItem menuItem3;
    private Timer timPlay;
    private System.ComponentModel.IContainer components;
    private MenuItem menuFileSaveAVI;
    private StatusBar stsBar;
    private MenuItem menuItem4;
    private MenuItem menuItem2;
    private FImage frmINT = null;

    public FMorph()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();

      // A read that throws and a dataset that loads with errors are treated alike: both replace
      // the file with a single default row.
      bool bErr = false;
      try
      {
        dsOptions.ReadXml(appPath() + C_OPTIONS_FILENAME);
      }
      catch 
      {
        bErr = true;
      }
      if ((dsOptions.HasErrors) || (bErr == true))
      {
        dsOptions.Clear();
        // The row key "All Users" is the only key that SaveOptions and the else branch below look
        // up.
        dsOptions.MorphOptions.AddMorphOptionsRow(sImageExt,iFrames,(int)iFrameRate,"All Users");
        dsOptions.MorphOptions.AcceptChanges();
        dsOptions.WriteXml(appPath() + C_OPTIONS_FILENAME);
      }
      else
      {
        // Copies the stored row into the fields so that later morphs, playback and export use the
        // saved settings.
        Options.MorphOptionsRow dr = dsOptions.MorphOptions.FindByOptionID("All Users");
        iFrameRate = (uint)dr.FrameRate;
        iFrames = dr.Frames;
        sImageExt = dr.ImageExt;
      }
    }

    private string appPath()
    {
      string sPath = Application.ExecutablePath;
      // Keeps everything up to and including the last separator, so "/opt/morph/Morph2.exe"
      // becomes "/opt/morph/", ready for a file name to be appended.
      return sPath.Substring(0, sPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
    }

    /// <summary>
    /// Writes the current field values back into the same keyed row and rewrites the whole options
    /// file.
    /// </summary>
    private void SaveOptions()
    {
      Options.MorphOptionsRow dr = dsOptions.MorphOptions.FindByOptionID("All Users");
      dr.FrameRate = (int)iFrameRate;
      dr.Frames = iFrames;
      dr.ImageExt = sImageExt;
      dsOptions.MorphOptions.AcceptChanges();
      dsOptions.WriteXml(appPath() + C_OPTIONS_FILENAME);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // Runs on every dispose, including File > Exit, so the settings persist however the form
      // closes.
      SaveOptions() ;
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FMorph));
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.menuFile = new System.Windows.Forms.MenuItem();
      this.menuFileNew = new System.Windows.Forms.MenuItem();
      this.menuFileOpen = new System.Windows.Forms.MenuItem();
      this.menuFileSave = new System.Windows.Forms.MenuItem();
      this.menuFileSaveAs = new System.Windows.Forms.MenuItem();
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.menuFileLoadImage = new System.Windows.Forms.MenuItem();
      this.menuFileSaveImage = new System.Windows.Forms.MenuItem();
      this.menuItem3 = new System.Windows.Forms.MenuItem();
      this.menuFileSaveAVI = new System.Windows.Forms.MenuItem();
      this.menuItem2 = new System.Windows.Forms.MenuItem();
      this.menuFileExit = new System.Windows.Forms.MenuItem();
      this.menuEdit = new System.Windows.Forms.MenuItem();
      this.menuEditCut = new System.Windows.Forms.MenuItem();
      this.menuEditCopy = new System.Windows.Forms.MenuItem();
      this.menuEditPaste = new System.Windows.Forms.MenuItem();
      this.menuMorph = new System.Windows.Forms.MenuItem();
      this.menuMorphSimple = new System.Windows.Forms.MenuItem();
      this.menuMorphBlend = new System.Windows.Forms.MenuItem();
      this.menuMorphDistort = new System.Windows.Forms.MenuItem();
      this.menuMorphAdvanced = new System.Windows.Forms.MenuItem();
      this.menuMorphPlay = new System.Windows.Forms.MenuItem();
      this.menuHelp = new System.Windows.Forms.MenuItem();
      this.menuHelpAbout = new System.Windows.Forms.MenuItem();
      this.timPlay = new System.Windows.Forms.Timer(this.components);
      this.stsBar = new System.Windows.Forms.StatusBar();
      this.menuItem4 = new System.Windows.Forms.MenuItem();
      this.SuspendLayout();
      // 
      // mainMenu1
      // 
      this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.menuFile,
                                                                              this.menuEdit,
                                                                              this.menuMorph,
                                                                              this.menuHelp});
      // 
      // menuFile
      // 
      this.menuFile.Index = 0;
      this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.menuFileNew,
                                                                              this.menuFileOpen,
                                                                              this.menuFileSave,
                                                                              this.menuFileSaveAs,
                                                                              this.menuItem1,
                                                                              this.menuFileLoadImage,
                                                                              this.menuFileSaveImage,
                                                                              this.menuItem3,
                                                                              this.menuFileSaveAVI,
                                                                              this.menuItem2,
                                                                              this.menuFileExit});
      this.menuFile.Text = "&File";
      // 
      // menuFileNew
      // 
      this.menuFileNew.Index = 0;
      this.menuFileNew.Text = "&New";
      this.menuFileNew.Click += new System.EventHandler(this.menuFileNew_Click);
      // 
      // menuFileOpen
      // 
      this.menuFileOpen.Index = 1;
      this.menuFileOpen.Text = "&Open";
      this.menuFileOpen.Click += new System.EventHandler(this.menuFileOpen_Click);
      // 
      // menuFileSave
      // 
      this.menuFileSave.Index = 2;
      this.menuFileSave.Text = "&Save";
      this.menuFileSave.Click += new System.EventHandler(this.menuFileSave_Click);
      // 
      // menuFileSaveAs
      // 
      this.menuFileSaveAs.Index = 3;
      this.menuFileSaveAs.Text = "Save &As...";
      this.menuFileSaveAs.Click += new System.EventHandler(this.menuFileSaveAs_Click);
      // 
      // menuItem1
      // 
      this.menuItem1.Index = 4;
      this.menuItem1.Text = "-";
      // 
      // menuFileLoadImage
      // 
      this.menuFileLoadImage.Index = 5;
      this.menuFileLoadImage.Text = "&Load Image...";
      this.menuFileLoadImage.Click += new System.EventHandler(this.menuFileLoadImage_Click);
      // 
      // menuFileSaveImage
      // 
      this.menuFileSaveImage.Index = 6;
      this.menuFileSaveImage.Text = "Save &Image...";
      this.menuFileSaveImage.Click += new System.EventHandler(this.menuFileSaveImage_Click);
      // 
      // menuItem3
      // 
      this.menuItem3.Index = 7;
      this.menuItem3.Text = "-";
      // 
      // menuFileSaveAVI
      // 
      this.menuFileSaveAVI.Index = 8;
      this.menuFileSaveAVI.Text = "Save A&VI...";
      this.menuFileSaveAVI.Click += new System.EventHandler(this.menuFileSaveAVI_Click);
      // 
      // menuItem2
      // 
      this.menuItem2.Index = 9;
      this.menuItem2.Text = "-";
      // 
      // menuFileExit
      // 
      this.menuFileExit.Index = 10;
      this.menuFileExit.Text = "E&xit";
      this.menuFileExit.Click += new System.EventHandler(this.menuFileExit_Click);
      // 
      // menuEdit
      // 
      this.menuEdit.Index = 1;
      this.menuEdit.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.menuEditCut,
                                                                              this.menuEditCopy,
                                                                              this.menuEditPaste});
      this.menuEdit.Text = "&Edit";
      // 
      // menuEditCut
      // 
      this.menuEditCut.Index = 0;
      this.menuEditCut.Shortcut = System.Windows.Forms.Shortcut.CtrlX;
      this.menuEditCut.Text = "C&ut";
      this.menuEditCut.Click += new System.EventHandler(this.menuEditCut_Click);
      // 
      // menuEditCopy
      // 
      this.menuEditCopy.Index = 1;
      this.menuEditCopy.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
      this.menuEditCopy.Text = "&Copy";
      this.menuEditCopy.Click += new System.EventHandler(this.menuEditCopy_Click);
      // 
      // menuEditPaste
      // 
      this.menuEditPaste.Enabled = false;
      this.menuEditPaste.Index = 2;
      this.menuEditPaste.Shortcut = System.Windows.Forms.Shortcut.CtrlV;
      this.menuEditPaste.Text = "&Paste";
      // 
      // menuMorph
      // 
      this.menuMorph.Index = 2;
      this.menuMorph.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                               this.menuMorphSimple,
                                                                               this.menuMorphAdvanced,
                                                                               this.menuItem4,
                                                                               this.menuMorphPlay});
      this.menuMorph.Text = "&Morph";
      // 
      // menuMorphSimple
      // 
      this.menuMorphSimple.Index = 0;
      this.menuMorphSimple.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                    this.menuMorphBlend,
                                                                                    this.menuMorphDistort});
      this.menuMorphSimple.Text = "&Simple";
      // 
      // menuMorphBlend
      // 
      this.menuMorphBlend.Index = 0;
      this.menuMorphBlend.Text = "&Blend";
      this.menuMorphBlend.Click += new System.EventHandler(this.menuMorphBlend_Click);
      // 
      // menuMorphDistort
      // 
      this.menuMorphDistort.Index = 1;
      this.menuMorphDistort.Text = "&Distort";
      this.menuMorphDistort.Click += new System.EventHandler(this.menuMorphDistort_Click);
      // 
      // menuMorphAdvanced
      // 
      this.menuMorphAdvanced.Index = 1;
      this.menuMorphAdvanced.Text = "&Advanced...";
      this.menuMorphAdvanced.Click += new System.EventHandler(this.menuMorphAdvanced_Click);
      // 
      // menuMorphPlay
      // 
      this.menuMorphPlay.Index = 3;
      this.menuMorphPlay.Text = "&Play";
      this.menuMorphPlay.Click += new System.EventHandler(this.menuMorphPlay_Click);
      // 
      // menuHelp
      // 
      this.menuHelp.Index = 3;
      this.menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.menuHelpAbout});
      this.menuHelp.Text = "&Help";
      // 
      // menuHelpAbout
      // 
      this.menuHelpAbout.Index = 0;
      this.menuHelpAbout.Text = "&About";
      this.menuHelpAbout.Click += new System.EventHandler(this.menuHelpAbout_Click);
      // 
      // timPlay
      // 
      this.timPlay.Interval = 250;
      this.timPlay.Tick += new System.EventHandler(this.timPlay_Tick);
      // 
      // stsBar
      // 
      this.stsBar.Location = new System.Drawing.Point(0, 371);
      this.stsBar.Name = "stsBar";
      this.stsBar.Size = new System.Drawing.Size(584, 22);
      this.stsBar.TabIndex = 1;
      this.stsBar.Text = "Load source image.";
      // 
      // menuItem4
      // 
      this.menuItem4.Index = 2;
      this.menuItem4.Text = "-";
      // 
      // FMorph
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(584, 393);
      this.Controls.Add(this.stsBar);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.IsMdiContainer = true;
      this.Menu = this.mainMenu1;
      this.Name = "FMorph";
      this.Text = "Morph";
      this.Load += new System.EventHandler(this.FMorph_Load);
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.Run(new FMorph());
    }

    /// <summary>
    /// Removes index i from both windows together so the source and destination lists keep equal
    /// length and pairing.
    /// </summary>
    public void CutLine(int i)
    {
      frmSRC.CutLine(i);
      frmDST.CutLine(i);
    }

    public void AddLine(Line line)
    {
      // The same Line object is handed to both windows, so each list receives that line at the
      // same position.
      frmSRC.AddLine(line);
      frmDST.AddLine(line);
    }

    /// <summary>
    /// Marks both windows as having a UI (bHasUI); the interpolated window created in initINT does
    /// not set this flag.
    /// </summary>
    private void loadChildren()
    {
      frmSRC = new FImage(C_SOURCE);
      frmSRC.MdiParent = this;
      frmSRC.bHasUI = true;
      frmSRC.Show();

      frmDST = new FImage(C_DESTINATION);
      frmDST.MdiParent = this;
      frmDST.bHasUI = true;
      frmDST.Show();      
    }

    private void FMorph_Load(object sender, System.EventArgs e)
    {
      loadChildren();
    }

    private void menuFileOpen_Click(object sender, System.EventArgs e)
    {
      OpenFileDialog dlgOpen = new OpenFileDialog();
      dlgOpen.DefaultExt = "*.MRF";
      dlgOpen.Filter = "Morph Files|*.MRF";
      if (dlgOpen.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        // Guards against an OK result with an empty name before the current file name is replaced.
        if (dlgOpen.FileName.Length > 0)
        {
          this.Cursor = Cursors.WaitCursor;
          sFileName = dlgOpen.FileName;
          // load file
          OpenFile();
          this.Cursor = Cursors.Default;
        }
      }
    }

    private void menuEditCut_Click(object sender, System.EventArgs e)
    {
      ((FImage)this.ActiveMdiChild).Cut();
    }

    private void menuFileSave_Click(object sender, System.EventArgs e)
    {
      // An untitled document goes through the Save As dialog, which then calls SaveFile.
      if (sFileName == C_DEFAULT_FILENAME)
      {
        SaveAs();
      }
      else
      {
        SaveFile();
      }
    }

    private void SaveAs()
    {
      SaveFileDialog dlgSave = new SaveFileDialog();
      dlgSave.DefaultExt = "*.MRF";
      dlgSave.Filter = "Morph Files|*.MRF";
      if (dlgSave.ShowDialog() == DialogResult.OK)
      {
        if (dlgSave.FileName.Length > 0)
        {
          this.Cursor = Cursors.WaitCursor;
          sFileName = dlgSave.FileName;
          // save file to filename
          SaveFile();
          // The caption changes only on this path; a plain Save leaves the title as it was.
          this.Text = "Morph File: " + sFileName;
          this.Cursor = Cursors.Default;
        }
      }
    }

    private void SaveFile()
    {
      // Only the source line count is checked; when it is zero nothing is written and the status
      // bar explains why.
      if (frmSRC.Lines.Count() > 0)
      {
        if (System.IO.File.Exists(sFileName))
        {
          System.IO.File.Delete(sFileName);
        }

        // Layout: "MRF", the product name, a marker line before each image path, then the C_SOURCE
        // marker followed by one line per source line and the C_DESTINATION marker followed by the
        // destination lines. Each line uses its ToString form, which OpenFile hands back to
        // Lines.Add.
        System.IO.StreamWriter sw = System.IO.File.CreateText(sFileName);
        sw.WriteLine("MRF");
        sw.WriteLine(Application.ProductName);
        sw.WriteLine(C_SOURCE_IMG);
        sw.WriteLine(frmSRC.sFilename);
        sw.WriteLine(C_DESTINATION_IMG);
        sw.WriteLine(frmDST.sFilename);
        
        sw.WriteLine(C_SOURCE);
        for (int i=0; i<frmSRC.Lines.Count();i++)
        {
          sw.WriteLine(frmSRC.Lines.Line(i).ToString());
        }
        sw.WriteLine(C_DESTINATION);
        for (int i=0; i<frmDST.Lines.Count();i++)
        {
          sw.WriteLine(frmDST.Lines.Line(i).ToString());
        }
        sw.Close();
      }
      else
      {
        stsBar.Text = "No morph lines to save.";
      }
    }

    private void OpenFile()
    {
      if (System.IO.File.Exists(sFileName))
      {
        
        // Rebuilds empty windows first, so the lines from the file replace the current ones
        // instead of being added to them.
        New();

        int iSection = 0;
        System.IO.StreamReader sr = System.IO.File.OpenText(sFileName);
        
        string sLine = "";
        while (( sLine = sr.ReadLine()) != null)
        {
          // Marker lines switch the current section and are skipped; every other line is routed by
          // section. Section 0 covers the header, so the product-name line is ignored.
          switch(sLine)
          {
            case "MRF": // name
              iSection = 0;
              continue;
            case C_SOURCE_IMG:
              iSection = 1;
              continue;
            case C_DESTINATION_IMG:
              iSection = 2;
              continue;
            case C_SOURCE:
              iSection = 3;
              continue;
            case C_DESTINATION:
              iSection = 4;
              continue;
          }

          switch(iSection)
          {
            case 1:
              // Each line in an image section is treated as a path, so a blank line there would
              // also be passed to LoadImage.
              frmSRC.LoadImage(sLine);
              break;
            case 2:
              frmDST.LoadImage(sLine);
              break;
            case 3:
              frmSRC.Lines.Add(sLine);
              break;
            case 4:
              frmDST.Lines.Add(sLine);
              break;
            default:
              break;
          }
        }

        sr.Close(); 
        this.Text = "Morph File: " + sFileName;
        stsBar.Text = "Loaded morph file: " + sFileName;       
      }
      else
      {
        stsBar.Text = "File does not exist: " + sFileName;
      }
    }

    private void menuFileSaveAs_Click(object sender, System.EventArgs e)
    {
      SaveAs();
    }

    private void New()
    {
      // Closes the existing windows and builds fresh empty ones, which drops their images and
      // lines.
      frmSRC.Dispose();
      frmDST.Dispose();
      loadChildren();
      if (frmINT != null)
      {
        frmINT.Dispose();
      }
      stsBar.Text = "Load source image.";
    }
    private void menuFileNew_Click(object sender, System.EventArgs e)
    {
      New();
    }

    private void menuFileExit_Click(object sender, System.EventArgs e)
    {
      // Disposing the main form runs the override above, so exiting also saves the options.
      Dispose();
    }

    private void menuHelpAbout_Click(object sender, System.EventArgs e)
    {
      MessageBox.Show(this, "Morph - by Torbevia World Software. www.torbevia.example\n  Load a source and destination image.\n  Left click image to create points.\n  Right click and drag to move points.");
    }

    private void initINT()
    {
      // Each morph, playback or export starts with a new interpolated window rather than reusing
      // the previous one.
      if (frmINT != null)
      {
        frmINT.Dispose();
      }
      frmINT = new FImage(C_INTERPOLATED);
      frmINT.MdiParent = this;
      frmINT.Show();
      // Loading the source image gives the window a bitmap of the source size, which imageMorph
      // copies and then fills pixel by pixel.
      frmINT.LoadImage(frmSRC.sFilename); // begin as source
      for (int i=0; i<frmSRC.Lines.Count();i++)
      {
        // One placeholder per source line lets interpolateLines overwrite entries by index instead
        // of adding them.
        frmINT.Lines.Add(new Line(new Vec2(0,0),new Vec2(0,0))); // create space for interpolated line array
      }
    }

    private void menuMorphBlend_Click(object sender, System.EventArgs e)
    {
      // imageMorph needs both images; Distort and Advanced check the same.
      if ((frmSRC.sFilename.Length == 0) || (frmDST.sFilename.Length == 0))
      {
        stsBar.Text = "Load source and destination images.";
        return;
      }
      initINT();
      // blend images based on point interpolation
      morphMain(1, 1.0);
      stsBar.Text = "Blend complete.";
    }
    
    private double VCalc(Vec2 X, Vec2 P, Vec2 Q)
    {
      // pg 4
      // V = (X-P) dot Perpendicular(Q-P)/length(Q-P)
    
      Vec2 vP = X.VSub(P);
      // The result is the dot product divided by the length of Q-P, giving a distance from the
      // line in pixels rather than a fraction of its length.
      Vec2 vQP = Q.VSub(P);
      Vec2 vPQP = vQP.Perp();

      double dDot = vP.Dot(vPQP);
      double dMag = vQP.Mag();
      return dDot/dMag;
    }

    private double UCalc(Vec2 X, Vec2 P, Vec2 Q)
    {
      // pg 4
      // U = (X-P) dot (Q-P)/(length(Q-P)^2)
      
      Vec2 vP = X.VSub(P);
      Vec2 vQP = Q.VSub(P);

      double dDot = vP.Dot(vQP);
      double dMagSquared = vQP.Mag() * vQP.Mag();
      // Gives the position along the line as a fraction, where 0 is at P and 1 is at Q; for
      // X=(3,4), P=(0,0), Q=(10,0): dot 30 over 100 gives u=0.3.
      return dDot/dMagSquared;
    } 

    /// <summary>
    /// Reverses UCalc/VCalc against another line: u is a fraction of Qp-Pp and v is a distance
    /// along its perpendicular, normalised by the line length. For Pp=(0,0), Qp=(20,0) and u=0.3,
    /// the along part is (6,0).
    /// </summary>
    private Vec2 XpCalc(Vec2 Pp, Vec2 Qp, double u, double v)
    {
      // pg 6
      // Xp = Pp + u.(Qp - Pp) + vp * Perpendicular(Qp - Pp)/||Qp - Pp||
      Vec2 vQpPp = Qp.VSub(Pp);
      Vec2 vPQpP = vQpPp.Perp();
      Vec2 vPerpV = vPQpP.Scale(v);
      double dLength = vQpPp.Mag();
      Vec2 vAcross = vPerpV.Scale(1/dLength);
      Vec2 vAlong = vQpPp.Scale(u);
      return new Vec2(Pp.x+vAlong.x+vAcross.x,Pp.y+vAlong.y+vAcross.y);
    }

    /// <summary>
    /// Each endpoint moves in totalFrames+1 equal steps, and frame n sits at step n+1, so no frame
    /// matches either end exactly. For p.x going from 0 to 30 with 2 frames, the step is 10, giving
    /// 10 for frame 0 and 20 for frame 1; a single frame lands halfway.
    /// </summary>
    private void interpolateLines(int currFrame, int totalFrames)
    {
      for (int i=0; i<frmSRC.Lines.Count();i++)
      {
        Line pSrc = frmSRC.Lines.Line(i);
        Line pDst = frmDST.Lines.Line(i);

        // The placeholder line from initINT is updated in place through its endpoint fields.
        Line pDest = frmINT.Lines.Line(i);

        double dXp = (pDst.p.x - pSrc.p.x)/(totalFrames+1);
        double dYp = (pDst.p.y - pSrc.p.y)/(totalFrames+1);

        double dXq = (pDst.q.x - pSrc.q.x)/(totalFrames+1);
        double dYq = (pDst.q.y - pSrc.q.y)/(totalFrames+1);

        pDest.p.x = pSrc.p.x + (dXp*(currFrame+1));
        pDest.p.y = pSrc.p.y + (dYp*(currFrame+1));

        pDest.q.x = pSrc.q.x + (dXq*(currFrame+1));
        pDest.q.y = pSrc.q.y + (dYq*(currFrame+1));
      }
    }

    /// <summary>
    /// For every output pixel, each interpolated line yields (u,v). These map the pixel to a point
    /// relative to the matching source line and the matching destination line, and the weighted
    /// average of the resulting offsets picks one source pixel and one destination pixel to blend.
    /// </summary>
    private void imageMorph(int currFrameNum, int totalFrameNum, double sourceImageWeight, double destinationImageWeight)
    {
      Bitmap bmSource = new Bitmap(frmSRC.picBx.Image);
      Bitmap bmDestination = new Bitmap(frmDST.picBx.Image);
      Bitmap bmInterpolated = new Bitmap(frmINT.picBx.Image);
      int nWidth = bmSource.Width;
      int nHeight = bmSource.Height;

      int iLines = frmSRC.Lines.Count();

      // These are used only when the first mapped pixel falls outside the image; after that, an
      // out-of-range lookup reuses the colour of the previously processed pixel.
      Color source = Color.Beige;
      Color destination = Color.Beige;

      int sx = 0, sy = 0, dx = 0, dy = 0;

      Vec2 vX = new Vec2(0,0);

      Vec2 accSource = new Vec2(0,0);
      Vec2 accDest = new Vec2(0,0);

      for (int x = 0; x < nWidth; ++x)
      {
        // Pumps messages once per column so the window repaints and stays responsive during the
        // long per-pixel loop.
        Application.DoEvents();
        for (int y = 0; y < nHeight; ++y)
        {
          vX.x = x;
          vX.y = y; // the destination image x, y

          accSource.x = 0;
          accSource.y = 0;
          accDest.x = 0;
          accDest.y = 0;

          double accWeightSum = 0.0;

          for (int i = 0; i < iLines; ++i)  // for each line of the interpolated image....
          {
            // equations from "Field Morphing for Image Warping" - pg 6

            Vec2 pPi = frmINT.Lines.Line(i).p; // p of interpolated line
            Vec2 qPi = frmINT.Lines.Line(i).q; // q of interpolated line

            Vec2 lineDiff = qPi.VSub(pPi);

            // Find U and V respective to the interpolated line coordinates
            double u = UCalc(vX, pPi, qPi);
            double v = VCalc(vX, pPi, qPi);

            Vec2 pPiSource = frmSRC.Lines.Line(i).p; // source line endpoint p
            Vec2 qPiSource = frmSRC.Lines.Line(i).q; // source line endpoint q
            Vec2 pqPiSource = XpCalc(pPiSource, qPiSource, u, v);

            Vec2 pPiDest = frmDST.Lines.Line(i).p; // destination line endpoint p
            Vec2 qPiDest = frmDST.Lines.Line(i).q; // destination line endpoint q
            Vec2 pqPiDest = XpCalc(pPiDest, qPiDest, u, v);

            Vec2 diffSource = pqPiSource.VSub(vX); // offset from the pixel to its point in the source image
            Vec2 diffDest = pqPiDest.VSub(vX);

            // Inside the segment (0<u<1) the distance is |v|; past either end it becomes the
            // distance to the nearer endpoint.
            double dist = Math.Abs(v); // distance of the pixel to the line

            if (u >= 1)
            {
              Vec2 qPiDiff = qPi.VSub(vX);
              dist = qPiDiff.Mag();
            }
            else if (u <= 0)
            {
              Vec2 pPiDiff = pPi.VSub(vX);
              dist = pPiDiff.Mag();
            }

            // weight calculation
            double weight = Math.Pow((Math.Pow(lineDiff.Mag(), 0.25))/(0.5+dist), 1.25);
            
            // add weight to accumulated v
            accSource = accSource.VAdd(diffSource.Scale(weight));
            accDest = accDest.VAdd(diffDest.Scale(weight));

            accWeightSum = accWeightSum + weight;

            // calculate final vectors
            Vec2 finalSource = accSource.Scale(1 / accWeightSum);
            Vec2 finalDest = accDest.Scale(1 / accWeightSum);

            // get next ending points
            pqPiSource = vX.VAdd(finalSource);
            pqPiDest = vX.VAdd(finalDest);

            // The cast truncates toward zero, so both -0.5 and 0.9 map to column 0.
            sx = (int)pqPiSource.x;
            sy = (int)pqPiSource.y;
            dx = (int)pqPiDest.x;
            dy = (int)pqPiDest.y;
          }

          // The source bounds come from the source bitmap, while the destination lookup checks
          // against the destination bitmap's own size.
          if (sx >= 0 && sx < nWidth && sy >= 0 && sy < nHeight)
          {
            source = bmSource.GetPixel(sx, sy); // from source at source interpolated pixel... 
          }

          if (dx >= 0 && dx < bmDestination.Width && dy >= 0 && dy < bmDestination.Height)
          {
            destination = bmDestination.GetPixel(dx, dy); // from destination at dest interpolated pixel
          }

          // morphMain makes the two weights sum to 2, so halving yields a weighted average within
          // the 0 to 255 byte range.
          int r = (int)(source.R * sourceImageWeight + destination.R * destinationImageWeight)/2;
          int g = (int)(source.G * sourceImageWeight + destination.G * destinationImageWeight)/2;
          int b = (int)(source.B * sourceImageWeight + destination.B * destinationImageWeight)/2;

          bmInterpolated.SetPixel(x, y, Color.FromArgb(r, g, b));
        }
      }

      bmSource.Dispose();
      bmDestination.Dispose();
      // The new bitmap is swapped in before the old one is disposed, so the picture box is never
      // left holding a disposed image.
      Image imOld = frmINT.picBx.Image;
      frmINT.picBx.Image = bmInterpolated;
      imOld.Dispose();
      frmINT.picBx.Refresh();
    }

    private void morphMain(int numFrames, double blend)
    {
      for (int n = 0; n < numFrames; ++n)
      {
        stsBar.Text = "Frame: " + (n+1).ToString();
        
        interpolateLines(n, numFrames);

        // The destination weight rises linearly with the frame number, and the source weight takes
        // the remainder of 2. With 4 frames and blend 1.0, the destination weights are 0.4, 0.8,
        // 1.2 and 1.6; blend 0.0 leaves the source at weight 2, so only the warped source colours
        // remain.
        double dDestinationWeight = blend * (2*(n+1))/(numFrames + 1);
        double dSourceWeight = 2.0 - dDestinationWeight;

        this.Refresh();
        imageMorph(n, numFrames, dSourceWeight, dDestinationWeight);
        // Frame files are named by appending the number and extension to the full source path, so
        // "face.jpg" becomes "face.jpg1.jpg"; playback and AVI export rebuild the same names.
        frmINT.SaveImage(frmSRC.sFilename + (n+1).ToString() + sImageExt);
      }
      stsBar.Text = "Morph complete.";
    }

    private void menuMorphDistort_Click(object sender, System.EventArgs e)
    {
      if ((frmSRC.sFilename.Length == 0) || (frmDST.sFilename.Length == 0))
      {
        stsBar.Text = "Load source and destination images.";
        return;
      }
      initINT();
      // distort image based on points
      morphMain(1, 0.0);
      stsBar.Text = "Distort complete.";
    }

    private void menuMorphAdvanced_Click(object sender, System.EventArgs e)
    {
      FAdvanced dlgAdvanced = new FAdvanced();
      // The settings are applied and saved only when the dialog is accepted and both images are
      // loaded; otherwise the status bar reports a cancel.
      if ((dlgAdvanced.ShowDialog() == DialogResult.OK) && (frmSRC.sFilename.Length > 0) && (frmDST.sFilename.Length > 0))
      {
        // set morph controls
        initINT();
        iFrames = dlgAdvanced.Frames;
        iFrameRate = (uint)dlgAdvanced.FrameRate;
        // Image type 0 selects bitmap output, and any other value selects JPEG.
        if (dlgAdvanced.ImageType == 0)
        {
          sImageExt = ".bmp";
        }
        else
        {
          sImageExt = ".jpg";
        }

        // save current options
        SaveOptions();

        // morph
        morphMain(dlgAdvanced.Frames, dlgAdvanced.Blend/10.0);

        stsBar.Text = "Morphed images created.";
      }
      else
      {
        stsBar.Text = "Cancelled advanced morph. (No source or destination loaded?)";
      }
      dlgAdvanced.Dispose();
    }

    /// <summary>
    /// Busy-waits with DoEvents until a timer tick clears bPaused, so each frame stays on screen
    /// for one tick. Each of the two passes plays forward through the numbered files until one is
    /// missing, then backward to frame 1. With 3 frames a pass shows 1,2,3,3,2,1, and iMorphCount
    /// ends at 0, ready for the next pass.
    /// </summary>
    private void menuMorphPlay_Click(object sender, System.EventArgs e)
    {
      int iMorphCount = 0;
      
      initINT();
      bPaused = true;
      // One frame per timer tick; at the default 8 fps this is 125 ms.
      timPlay.Interval =  1000/(int)iFrameRate;
      timPlay.Enabled= true;
      this.Cursor = Cursors.WaitCursor;
      stsBar.Text = "Playing back morph images.";
      for (int i = 0; i<2; i++) // two times through, to wipe once and erase once
      {
        while (System.IO.File.Exists(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt))
        {
          frmINT.LoadImage(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt);
          frmINT.Refresh();
          while (bPaused == true)
          {
            Application.DoEvents();
          }
          bPaused = true;
          iMorphCount++;
        }
        // Steps back from the first missing number to the last existing frame, so the reverse run
        // begins by showing that frame again.
        iMorphCount--;
        while (System.IO.File.Exists(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt))
        {
          frmINT.LoadImage(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt);
          frmINT.Refresh();
          while (bPaused == true)
          {
            Application.DoEvents();
          }
          bPaused = true;
          iMorphCount--;
        }
        // The reverse run stops at -1, because no frame 0 exists, and this returns the count to 0
        // for the second pass.
        iMorphCount++;
      }

      timPlay.Enabled = false;
      this.Cursor = Cursors.Default;
    }

    private void menuFileLoadImage_Click(object sender, System.EventArgs e)
    {
      OpenFileDialog dlgOpen = new OpenFileDialog();
      dlgOpen.DefaultExt = "*.bmp";
      dlgOpen.Filter = "Graphics Files|*.BMP;*.GIF;*.JPG;*.PNG";
      if (dlgOpen.ShowDialog() == DialogResult.OK)
      {
        if (dlgOpen.FileName.Length > 0)
        {
          this.Cursor = Cursors.WaitCursor;
          ((FImage)this.ActiveMdiChild).LoadImage(dlgOpen.FileName);          
          stsBar.Text = "Image loaded: " + dlgOpen.FileName;
          this.Cursor = Cursors.Default;
        }
      }
    }

    private void menuFileSaveImage_Click(object sender, System.EventArgs e)
    {
      SaveFileDialog dlgSave = new SaveFileDialog();
      dlgSave.DefaultExt = "*.bmp";
      dlgSave.Filter = "Graphic Files|*.BMP;*.GIF;*.JPG;*.PNG";
      if (dlgSave.ShowDialog() == DialogResult.OK)
      {
        if (dlgSave.FileName.Length > 0)
        {
          this.Cursor = Cursors.WaitCursor;
          // SaveImage reports success as a bool, and the status bar shows the outcome.
          if (((FImage)this.ActiveMdiChild).SaveImage(dlgSave.FileName))
          {
            stsBar.Text = "Image saved: " + dlgSave.FileName;
          }
          else
          {
            stsBar.Text = "Image not saved: " + dlgSave.FileName;
          }
          this.Cursor = Cursors.Default;
        }
      }
    }

    private void timPlay_Tick(object sender, System.EventArgs e)
    {
      // The only effect of a tick is to release the wait loop in menuMorphPlay_Click.
      bPaused = false;
    }

    private void menuFileSaveAVI_Click(object sender, System.EventArgs e)
    {
      SaveFileDialog dlgSave = new SaveFileDialog();
      dlgSave.DefaultExt = "*.avi";
      dlgSave.Filter = "AVI Files|*.AVI";
      if (dlgSave.ShowDialog() == DialogResult.OK)
      {
        if ((dlgSave.FileName.Length > 0) && (frmSRC.sFilename.Length > 0))
        {
          this.Cursor = Cursors.WaitCursor;
          stsBar.Text = "Creating AVI from morphed images.";
          AVI avi = new AVI();
          int iMorphCount = 0;
          // The frame size for the whole AVI comes from the source image, and each frame is copied
          // over that range.
          int iWidth = frmSRC.picBx.Image.Width;
          int iHeight = frmSRC.picBx.Image.Height;
          int x, y;
          // initINT runs after the writer is opened, so the frames are read from a fresh
          // interpolated window.
          Bitmap bmAVI = avi.Open(dlgSave.FileName, iFrameRate, iWidth, iHeight);
          initINT();
          while (System.IO.File.Exists(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt))
          {
            frmINT.LoadImage(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt);
            frmINT.Refresh();
            Bitmap bmCurrent = new Bitmap(frmINT.picBx.Image);
            for (x = 0; x<iWidth; x++)
            {
              for (y=0; y<iHeight; y++)
              {
                // Rows are written bottom-up, so for a height of 100, row 0 of the frame goes to
                // row 99 of the bitmap returned by Open before AddFrame is called.
                bmAVI.SetPixel(x, (iHeight-1)-y, bmCurrent.GetPixel(x, y));
              }
            }
            bmCurrent.Dispose();
            avi.AddFrame();
            iMorphCount++;
          }
          iMorphCount--; // only needed when direction is reversed, backwards morph
          // Same backward walk as playback, run once, so the last forward frame is also the first
          // frame of the reverse run.
          while (System.IO.File.Exists(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt))
          {
            frmINT.LoadImage(frmSRC.sFilename + (iMorphCount+1).ToString() + sImageExt);
            frmINT.Refresh();
            Bitmap bmCurrent = new Bitmap(frmINT.picBx.Image);
            for (x = 0; x<iWidth; x++)
            {
              for (y=0; y<iHeight; y++)
              {
                bmAVI.SetPixel(x, (iHeight-1)-y, bmCurrent.GetPixel(x, y));
              }
            }
            bmCurrent.Dispose();
            avi.AddFrame();
            iMorphCount--;
          }

          avi.Close();
          this.Cursor = Cursors.Default;
          stsBar.Text = "AVI created from morphed images.";
        }
      }             
    }

    private void menuEditCopy_Click(object sender, System.EventArgs e)
    {
      // A window with no image has nothing to copy.
      if (((FImage)this.ActiveMdiChild).picBx.Image != null)
      {
        Clipboard.SetDataObject(((FImage)this.ActiveMdiChild).picBx.Image);
        stsBar.Text = "Image copied to clipboard.";
      }
    }
  }
}
