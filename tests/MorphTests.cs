/*
 * Drives the Morph window in this process through reflection: Call runs private handlers by name,
 * Get reads private fields, and Mouse hands made-up clicks to an image window's picture box. Each
 * test instance gets its own temp folder and starts with no options.xml beside the test host, and
 * Dispose removes both. Test parallelization is turned off because every test shares that one
 * options file. Coloured 16 by 16 images and one line pair, made by StartWithImages, feed the
 * blend, distort and advanced morphs, whose output files are checked pixel by pixel. The last test
 * reads the bytes that AVI writes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Morph2.Tests
{
  /// <summary>
  /// The jobs of the Morph window, run in this process as its menus and mouse events run them.
  /// </summary>
  public class MorphTests : IDisposable
  {
    /// <summary>
    /// A fresh folder for each test instance, so one test's images and outputs never meet
    /// another's.
    /// </summary>
    private string sDir = Path.Combine(Path.GetTempPath(), "morph-" + Guid.NewGuid().ToString("N"));
    // FMorph keeps options.xml beside the running executable, here the test host.
    private string sOptions = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "options.xml");
    private FMorph frmMorph;

    public MorphTests()
    {
      Directory.CreateDirectory(sDir);
      // File.Delete does nothing when the file is absent, so this also works on a first run.
      File.Delete(sOptions);
    }

    public void Dispose()
    {
      if (frmMorph != null)
      {
        frmMorph.Dispose();
      }
      File.Delete(sOptions);
      // Recursive, so the images, .mrf, .avi and copied program files go with the folder.
      Directory.Delete(sDir, true);
    }

    private static object Call(object o, string sName, params object[] args)
    {
      // Finds instance methods whether public or private, so private event handlers run just as
      // the menus would run them.
      return o.GetType().GetMethod(sName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
    }

    private static object Get(object o, string sName)
    {
      return o.GetType().GetField(sName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
    }

    private void Start()
    {
      frmMorph = new FMorph();
      frmMorph.Show();
      // Pumps pending window messages once so the shown window settles before a test drives it.
      Application.DoEvents();
    }

    private FImage Child(string sName)
    {
      return (FImage)Get(frmMorph, sName);
    }

    private static void Mouse(FImage frm, string sEvent, MouseButtons button, int x, int y)
    {
      // Passes the picture box as sender and a single click at x, y, as a real mouse event on it
      // would.
      Call(frm, sEvent, frm.picBx, new MouseEventArgs(button, 1, x, y, 0));
    }

    private string MakeImage(string sName, Color c)
    {
      // One colour over the whole 16 by 16 picture, so an inner pixel such as 8, 8 tells which
      // image a result came from.
      Bitmap bm = new Bitmap(16, 16);
      Graphics g = Graphics.FromImage(bm);
      g.Clear(c);
      g.Dispose();
      string sFile = Path.Combine(sDir, sName);
      bm.Save(sFile, ImageFormat.Bmp);
      bm.Dispose();
      return sFile;
    }

    /// <summary>
    /// Red source and blue destination, with one line pair across them.
    /// </summary>
    private string StartWithImages()
    {
      Start();
      string sSource = MakeImage("a.bmp", Color.Red);
      Child("frmSRC").LoadImage(sSource);
      Child("frmDST").LoadImage(MakeImage("b.bmp", Color.Blue));
      // One line from 3, 3 to 12, 12, inside both pictures, which the later tests find in both
      // image windows.
      frmMorph.AddLine(new Line(new Vec2(3, 3), new Vec2(12, 12)));
      return sSource;
    }

    private static Color Pixel(string sFile, int x, int y)
    {
      // Disposes the bitmap at once, so the file is not kept open when the test rewrites it or
      // Dispose deletes the folder.
      Bitmap bm = new Bitmap(sFile);
      Color c = bm.GetPixel(x, y);
      bm.Dispose();
      return c;
    }

    [Fact]
    public void StartWritesDefaultOptionsBesideTheProgram()
    {
      string sBin = AppDomain.CurrentDomain.BaseDirectory;
      // the program as the build leaves it: Morph2.exe, its .config and the System.* libraries
      foreach (string sPart in Directory.GetFiles(sBin, "*"))
      {
        if (Path.GetFileName(sPart).StartsWith("Morph2.exe") || Path.GetFileName(sPart).StartsWith("System."))
        {
          File.Copy(sPart, Path.Combine(sDir, Path.GetFileName(sPart)));
        }
      }
      // Runs the copied program under mono with the temp folder as its working directory, where
      // the test then looks for options.xml.
      ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(sDir, "Morph2.exe") + "\"");
      psi.WorkingDirectory = sDir;
      psi.UseShellExecute = false;
      psi.RedirectStandardError = true;
      Process proc = Process.Start(psi);
      string sFile = Path.Combine(sDir, "options.xml");
      // Waits at most 600 times 100 ms, one minute, for options.xml; the extra second afterwards
      // lets the write finish and shows whether the program is still running.
      for (int i = 0; i < 600 && !File.Exists(sFile); i++)
      {
        Thread.Sleep(100);
      }
      Thread.Sleep(1000);
      bool bRunning = !proc.HasExited;
      if (bRunning)
      {
        proc.Kill();
      }
      proc.WaitForExit();

      // A program that has already exited counts as failed, and its standard error becomes the
      // failure message.
      Assert.True(bRunning, proc.StandardError.ReadToEnd());
      Options ds = new Options();
      ds.ReadXml(sFile);
      Options.MorphOptionsRow dr = ds.MorphOptions.FindByOptionID("All Users");
      Assert.Equal(".jpg", dr.ImageExt);
      Assert.Equal(1, dr.Frames);
      Assert.Equal(8, dr.FrameRate);
    }

    [Fact]
    public void LaterStartTakesTheSettingsFromOptionsXml()
    {
      Options ds = new Options();
      // Written before Start, so the window has to read these settings: .bmp output and 12 frames
      // a second.
      ds.MorphOptions.AddMorphOptionsRow(".bmp", 4, 12, "All Users");
      ds.WriteXml(sOptions);
      string sSource = StartWithImages();

      // The output is named after the source path plus a frame number and the configured ending,
      // here a.bmp1.bmp.
      Call(frmMorph, "menuMorphBlend_Click", null, EventArgs.Empty);

      Assert.True(File.Exists(sSource + "1.bmp"));
      // iFrameRate is a uint, so the expected value is 12u; a boxed int 12 would not be equal to
      // it.
      Assert.Equal(12u, Get(frmMorph, "iFrameRate"));
    }

    [Fact]
    public void LinesAreDrawnOnBothImagesAndEditedInOne()
    {
      Start();
      FImage frmSRC = Child("frmSRC");
      FImage frmDST = Child("frmDST");
      // a closed outline A, B, C, A
      Mouse(frmSRC, "picBx_MouseDown", MouseButtons.Left, 10, 10);
      Mouse(frmSRC, "picBx_MouseDown", MouseButtons.Left, 50, 10);
      // A line drawn on the source shows on the destination at once.
      Assert.Equal(1, frmDST.Lines.Count());
      Assert.Equal("10 10 50 10", frmDST.Lines.Line(0).ToString());
      Mouse(frmSRC, "picBx_MouseDown", MouseButtons.Left, 50, 50);
      Mouse(frmSRC, "picBx_MouseDown", MouseButtons.Left, 10, 10);
      Assert.Equal(3, frmSRC.Lines.Count());

      // a right drag of A in Destination moves both ends that stand there, and only there
      Mouse(frmDST, "picBx_MouseDown", MouseButtons.Right, 11, 9);
      Mouse(frmDST, "picBx_MouseMove", MouseButtons.Right, 30, 70);
      Assert.Equal("30 70 50 10", frmDST.Lines.Line(0).ToString());
      Assert.Equal("50 50 30 70", frmDST.Lines.Line(2).ToString());
      Assert.Equal("10 10 50 10", frmSRC.Lines.Line(0).ToString());

      // Cut removes the selected point's lines from both images
      frmDST.Cut();
      Assert.Equal(1, frmSRC.Lines.Count());
      Assert.Equal(1, frmDST.Lines.Count());
      Assert.Equal("50 10 50 50", frmSRC.Lines.Line(0).ToString());
    }

    [Fact]
    public void SaveThenOpenGivesBackImagesAndLinesInAnyCulture()
    {
      CultureInfo ciOld = Thread.CurrentThread.CurrentCulture;
      // German culture writes 3,25 with a comma; the .mrf must still hold 3.25 and read it back,
      // since Line.ToString and LineList.Add use the invariant culture.
      Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        string sSource = StartWithImages();
        Child("frmDST").Lines.Line(0).p.x = 3.25;
        string sMorph = Path.Combine(sDir, "m.mrf");
        // Sets the private sFileName, the path that the later SaveFile and OpenFile calls work on.
        typeof(FMorph).GetField("sFileName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(frmMorph, sMorph);
        Call(frmMorph, "SaveFile");
        Call(frmMorph, "menuFileNew_Click", null, EventArgs.Empty);
        // File > New has cleared the lines, so any found after OpenFile must come from the file.
        Assert.Equal(0, Child("frmSRC").Lines.Count());

        Call(frmMorph, "OpenFile");

        Assert.Equal(sSource, Child("frmSRC").sFilename);
        Assert.Equal(Path.Combine(sDir, "b.bmp"), Child("frmDST").sFilename);
        Assert.Equal("3 3 12 12", Child("frmSRC").Lines.Line(0).ToString());
        Assert.Equal("3.25 3 12 12", Child("frmDST").Lines.Line(0).ToString());
      }
      finally
      {
        Thread.CurrentThread.CurrentCulture = ciOld;
      }
    }

    [Fact]
    public void BlendMixesBothImagesAndPlayShowsTheFrame()
    {
      string sSource = StartWithImages();

      Call(frmMorph, "menuMorphBlend_Click", null, EventArgs.Empty);
      Color c = Pixel(sSource + "1.jpg", 8, 8);
      // Red 255 and blue 255 mixed about half and half give near 128 in each channel; the wide
      // range leaves room for JPEG loss.
      Assert.InRange(c.R, 90, 170);
      Assert.InRange(c.B, 90, 170);

      Call(frmMorph, "menuMorphPlay_Click", null, EventArgs.Empty);
      Assert.Equal(sSource + "1.jpg", Child("frmINT").sFilename);

      // after File > New there are no images to blend
      Call(frmMorph, "menuFileNew_Click", null, EventArgs.Empty);
      Call(frmMorph, "menuMorphBlend_Click", null, EventArgs.Empty);
      // With no images loaded, blending only reports this in the status bar.
      Assert.Equal("Load source and destination images.", ((Control)Get(frmMorph, "stsBar")).Text);
    }

    [Fact]
    public void SaveImageWritesTheEndingsFormatAndCopyTakesTheActiveImage()
    {
      Start();
      FImage frm = (FImage)frmMorph.ActiveMdiChild;
      string sKept = Path.Combine(sDir, "kept.png");
      File.WriteAllText(sKept, "kept");
      // an empty window writes and copies nothing
      Assert.False(frm.SaveImage(sKept));
      Call(frmMorph, "menuEditCopy_Click", null, EventArgs.Empty);
      Assert.Equal("kept", File.ReadAllText(sKept));

      frm.LoadImage(MakeImage("a.bmp", Color.Red));
      Assert.True(frm.SaveImage(sKept));
      // The .png ending gives a file that reads back as the same red.
      Assert.Equal(Color.Red.ToArgb(), Pixel(sKept, 8, 8).ToArgb());
      Call(frmMorph, "menuEditCopy_Click", null, EventArgs.Empty);
      Assert.Equal("Image copied to clipboard.", ((Control)Get(frmMorph, "stsBar")).Text);

      // an ending with no format of its own keeps the file there
      string sJpeg = Path.Combine(sDir, "kept.jpeg");
      File.WriteAllText(sJpeg, "kept");
      Assert.False(frm.SaveImage(sJpeg));
      Assert.Equal("kept", File.ReadAllText(sJpeg));
    }

    [Fact]
    public void DistortKeepsSourceColours()
    {
      string sSource = StartWithImages();

      Call(frmMorph, "menuMorphDistort_Click", null, EventArgs.Empty);

      Color c = Pixel(sSource + "1.jpg", 8, 8);
      // Distort moves source pixels only, so the middle stays red; the limits leave room for JPEG
      // loss.
      Assert.True(c.R > 220 && c.B < 40);
    }

    /// <summary>
    /// Answers the Advanced dialog once it shows: sets its controls, then presses OK or Cancel.
    /// </summary>
    private void AnswerAdvanced(bool bOK)
    {
      // A Windows Forms timer ticks on this thread's message loop, which a modal dialog keeps
      // running, so the handler can reach the dialog while menuMorphAdvanced_Click waits on it.
      System.Windows.Forms.Timer tim = new System.Windows.Forms.Timer();
      tim.Interval = 100;
      tim.Tick += delegate
      {
        foreach (Form frm in Application.OpenForms)
        {
          if (frm is FAdvanced)
          {
            // Stopped first, so a later tick cannot answer another dialog.
            tim.Stop();
            ((NumericUpDown)Get(frm, "nudFrames")).Value = 3;
            ((NumericUpDown)Get(frm, "nudRate")).Value = 12;
            ((ComboBox)Get(frm, "cboImage")).SelectedIndex = 0;
            ((Button)Get(frm, bOK ? "btnOK" : "btnCancel")).PerformClick();
            return;
          }
        }
      };
      tim.Start();
    }

    [Fact]
    public void AdvancedMakesTheChosenFramesCancelMakesNoneAndExitKeepsTheSettings()
    {
      string sSource = StartWithImages();

      // OK with no destination image makes none
      Call(frmMorph, "menuFileNew_Click", null, EventArgs.Empty);
      Child("frmSRC").LoadImage(sSource);
      AnswerAdvanced(true);
      Call(frmMorph, "menuMorphAdvanced_Click", null, EventArgs.Empty);
      Assert.False(File.Exists(sSource + "1.bmp"));
      Child("frmDST").LoadImage(Path.Combine(sDir, "b.bmp"));
      frmMorph.AddLine(new Line(new Vec2(3, 3), new Vec2(12, 12)));

      AnswerAdvanced(false);
      Call(frmMorph, "menuMorphAdvanced_Click", null, EventArgs.Empty);
      Assert.False(File.Exists(sSource + "1.jpg"));
      Assert.False(File.Exists(sSource + "1.bmp"));

      AnswerAdvanced(true);
      Call(frmMorph, "menuMorphAdvanced_Click", null, EventArgs.Empty);
      // Frames 1 to 3 exist and no 4th, matching the dialog's 3 frames; index 0 of cboImage gives
      // the .bmp ending, as these file names show.
      Assert.True(File.Exists(sSource + "3.bmp"));
      Assert.False(File.Exists(sSource + "4.bmp"));
      Assert.Equal(12u, Get(frmMorph, "iFrameRate"));
      // the destination's share grows frame by frame
      Assert.True(Pixel(sSource + "1.bmp", 8, 8).B < Pixel(sSource + "3.bmp", 8, 8).B);

      // File > Exit keeps the settings in force
      Call(frmMorph, "menuFileExit_Click", null, EventArgs.Empty);
      // Exit has written the settings chosen in the dialog back to options.xml.
      Options ds = new Options();
      ds.ReadXml(sOptions);
      Assert.Equal(12, ds.MorphOptions.FindByOptionID("All Users").FrameRate);
      Assert.Equal(".bmp", ds.MorphOptions.FindByOptionID("All Users").ImageExt);
    }

    [Fact]
    public void AviHoldsTheFramesUprightWithRateAndSize()
    {
      string sFile = Path.Combine(sDir, "m.avi");
      AVI avi = new AVI();
      // filled as menuFileSaveAVI_Click fills it: a picture with a red top row on green, rows flipped
      Bitmap bmAVI = avi.Open(sFile, 12, 5, 3);
      for (int iFrame = 0; iFrame < 2; iFrame++)
      {
        for (int x = 0; x < 5; x++)
        {
          for (int y = 0; y < 3; y++)
          {
            // Picture row y goes to bitmap row 2 - y, so red lands on the bitmap's last row;
            // AddFrame writes that row last, and the bottom-up file shows it at the top.
            bmAVI.SetPixel(x, (3 - 1) - y, y == 0 ? Color.Red : Color.Lime);
          }
        }
        avi.AddFrame();
      }
      avi.Close();

      byte[] b = File.ReadAllBytes(sFile);
      string s = System.Text.Encoding.ASCII.GetString(b);
      // The RIFF size counts every byte after its own 8-byte header.
      Assert.Equal(b.Length - 8, BitConverter.ToInt32(b, 4));
      // After the 8-byte chunk header, the fifth int of avih, 16 bytes in, is the total frame
      // count that Close fills in.
      Assert.Equal(2, BitConverter.ToInt32(b, s.IndexOf("avih") + 8 + 16));
      // The seventh int of strh, 24 bytes in, is the rate; with scale 1 it is the frames per
      // second.
      Assert.Equal(12, BitConverter.ToInt32(b, s.IndexOf("strh") + 8 + 24));
      Assert.Equal(5, BitConverter.ToInt32(b, s.IndexOf("strf") + 8 + 4));
      Assert.Equal(3, BitConverter.ToInt32(b, s.IndexOf("strf") + 8 + 8));
      int iFrame1 = s.IndexOf("00db");
      // A row is 5 times 3 = 15 bytes, rounded up to 16, so each frame is 48 bytes.
      Assert.Equal(16 * 3, BitConverter.ToInt32(b, iFrame1 + 4));
      // bottom-up rows of 5 BGR pixels padded to 16 bytes: green first, red last
      Assert.Equal(new byte[] {0, 255, 0, 0, 255, 0}, new ArraySegment<byte>(b, iFrame1 + 8, 6));
      Assert.Equal(new byte[] {0, 0, 255, 0, 0, 255}, new ArraySegment<byte>(b, iFrame1 + 8 + 32, 6));
      // idx1 holds 16 bytes for each of the two frames.
      Assert.Equal(2 * 16, BitConverter.ToInt32(b, s.IndexOf("idx1") + 4));
    }
  }
}
