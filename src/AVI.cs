using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Morph2
{
  /// <summary>
  /// AVI -> Writes an uncompressed AVI file: one video stream of 24-bit bottom-up DIB frames.
  /// </summary>
  public class AVI
  {
    // Byte positions of the values that Close fills in, as Open writes the headers.
    private const int C_RIFF_SIZE = 4;
    private const int C_TOTAL_FRAMES = 48;
    private const int C_STREAM_LENGTH = 140;
    private const int C_MOVI_SIZE = 216;
    private const int C_MOVI = 220;

    private BinaryWriter bw;
    private Bitmap bmFrame;
    private int iRowSize;
    private int iFrameSize;
    private ArrayList alOffsets = new ArrayList();

    /// <summary>
    /// Open -> Creates the file and returns the bitmap that the caller fills for each frame.
    /// </summary>
    public Bitmap Open(string sFile, uint iRate, int iWidth, int iHeight)
    {
      this.bmFrame = new Bitmap(iWidth, iHeight, PixelFormat.Format24bppRgb);
      this.iRowSize = (iWidth * 3 + 3) & ~3;
      this.iFrameSize = this.iRowSize * iHeight;
      this.alOffsets.Clear();
      this.bw = new BinaryWriter(File.Create(sFile));

      WriteFourCC("RIFF"); bw.Write(0); WriteFourCC("AVI ");
      WriteFourCC("LIST"); bw.Write(192); WriteFourCC("hdrl");
      // avih: main header
      WriteFourCC("avih"); bw.Write(56);
      bw.Write((int)(1000000 / iRate));
      bw.Write(this.iFrameSize * (int)iRate);
      bw.Write(0);
      bw.Write(0x10); // AVIF_HASINDEX
      bw.Write(0); // total frames
      bw.Write(0);
      bw.Write(1); // streams
      bw.Write(this.iFrameSize);
      bw.Write(iWidth);
      bw.Write(iHeight);
      bw.Write(new byte[16]);
      // strl: the video stream
      WriteFourCC("LIST"); bw.Write(116); WriteFourCC("strl");
      WriteFourCC("strh"); bw.Write(56);
      WriteFourCC("vids");
      WriteFourCC("DIB ");
      bw.Write(0); // flags
      bw.Write(0); // priority, language
      bw.Write(0); // initial frames
      bw.Write(1); // scale
      bw.Write((int)iRate);
      bw.Write(0); // start
      bw.Write(0); // length in frames
      bw.Write(this.iFrameSize);
      bw.Write(-1); // quality
      bw.Write(0); // sample size
      bw.Write((short)0); bw.Write((short)0); bw.Write((short)iWidth); bw.Write((short)iHeight);
      WriteFourCC("strf"); bw.Write(40);
      bw.Write(40);
      bw.Write(iWidth);
      bw.Write(iHeight); // positive: the bottom row comes first
      bw.Write((short)1);
      bw.Write((short)24);
      bw.Write(0); // BI_RGB
      bw.Write(this.iFrameSize);
      bw.Write(new byte[16]);
      WriteFourCC("LIST"); bw.Write(0); WriteFourCC("movi");
      return this.bmFrame;
    }

    /// <summary>
    /// AddFrame -> Appends the bitmap's rows, in memory order, as the next frame.
    /// </summary>
    public void AddFrame()
    {
      this.alOffsets.Add((int)this.bw.BaseStream.Position - C_MOVI);
      WriteFourCC("00db"); bw.Write(this.iFrameSize);
      BitmapData bd = this.bmFrame.LockBits(new Rectangle(0, 0, this.bmFrame.Width, this.bmFrame.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
      byte[] row = new byte[this.iRowSize];
      for (int y = 0; y < this.bmFrame.Height; y++)
      {
        Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, this.bmFrame.Width * 3);
        bw.Write(row);
      }
      this.bmFrame.UnlockBits(bd);
    }

    /// <summary>
    /// Close -> Writes the index, the counts and the sizes, and closes the file.
    /// </summary>
    public void Close()
    {
      int iMoviEnd = (int)this.bw.BaseStream.Position;
      WriteFourCC("idx1"); bw.Write(16 * this.alOffsets.Count);
      foreach (int iOffset in this.alOffsets)
      {
        WriteFourCC("00db");
        bw.Write(0x10); // AVIIF_KEYFRAME
        bw.Write(iOffset);
        bw.Write(this.iFrameSize);
      }
      int iEnd = (int)this.bw.BaseStream.Position;
      WriteAt(C_RIFF_SIZE, iEnd - 8);
      WriteAt(C_TOTAL_FRAMES, this.alOffsets.Count);
      WriteAt(C_STREAM_LENGTH, this.alOffsets.Count);
      WriteAt(C_MOVI_SIZE, iMoviEnd - C_MOVI);
      this.bw.Close();
      this.bmFrame.Dispose();
    }

    private void WriteFourCC(string sCode)
    {
      this.bw.Write(Encoding.ASCII.GetBytes(sCode));
    }

    private void WriteAt(int iPosition, int iValue)
    {
      this.bw.Seek(iPosition, SeekOrigin.Begin);
      this.bw.Write(iValue);
    }
  }
}
