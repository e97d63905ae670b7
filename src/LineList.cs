using System;
using System.Collections;
using System.Globalization;

namespace Morph2
{
  /// <summary>
  /// LineList -> The lines of one image, in the order they were drawn.
  /// </summary>
  public class LineList
  {
    private ArrayList alLines = new ArrayList();

    public void Add(Line line)
    {
      this.alLines.Add(line);
    }

    /// <summary>
    /// Adds the line that a Line.ToString() text describes.
    /// </summary>
    public void Add(string sLine)
    {
      string[] s = sLine.Split(' ');
      this.Add(new Line(
        new Vec2(Double.Parse(s[0], CultureInfo.InvariantCulture), Double.Parse(s[1], CultureInfo.InvariantCulture)),
        new Vec2(Double.Parse(s[2], CultureInfo.InvariantCulture), Double.Parse(s[3], CultureInfo.InvariantCulture))));
    }

    public int Count()
    {
      return this.alLines.Count;
    }

    public Line Line(int i)
    {
      return (Line)this.alLines[i];
    }

    public void RemoveAt(int i)
    {
      this.alLines.RemoveAt(i);
    }
  }
}
