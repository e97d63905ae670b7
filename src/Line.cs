using System;
using System.Globalization;

namespace Morph2
{
  /// <summary>
  /// Line -> A feature line from p to q.
  /// </summary>
  public class Line
  {
    public Vec2 p;
    public Vec2 q;

    public Line(Vec2 p, Vec2 q)
    {
      this.p = p;
      this.q = q;
    }

    /// <summary>
    /// Copies the endpoints too, so that each image moves its own.
    /// </summary>
    public Line Clone()
    {
      return new Line(this.p.Clone(), this.q.Clone());
    }

    /// <summary>
    /// "px py qx qy" as the .mrf file holds it; LineList.Add(string) reads it back.
    /// </summary>
    public override string ToString()
    {
      return String.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R} {3:R}", this.p.x, this.p.y, this.q.x, this.q.y);
    }
  }
}
