using System;

namespace Morph2
{
  /// <summary>
  /// Vec2 -> A point or vector in image pixels.
  /// </summary>
  public class Vec2
  {
    public double x;
    public double y;

    public Vec2(double x, double y)
    {
      this.x = x;
      this.y = y;
    }

    public Vec2 Clone()
    {
      return new Vec2(this.x, this.y);
    }

    public Vec2 VAdd(Vec2 v)
    {
      return new Vec2(this.x + v.x, this.y + v.y);
    }

    /// <summary>
    /// This minus v.
    /// </summary>
    public Vec2 VSub(Vec2 v)
    {
      return new Vec2(this.x - v.x, this.y - v.y);
    }

    public Vec2 Scale(double d)
    {
      return new Vec2(this.x * d, this.y * d);
    }

    public double Dot(Vec2 v)
    {
      return this.x * v.x + this.y * v.y;
    }

    public double Mag()
    {
      return Math.Sqrt(this.Dot(this));
    }

    /// <summary>
    /// The perpendicular of the same length, turned a quarter to the left.
    /// </summary>
    public Vec2 Perp()
    {
      return new Vec2(-this.y, this.x);
    }

    /// <summary>
    /// True when x, y lies on the handle that picBx_Paint draws around this point, a pixel
    /// or two each way.
    /// </summary>
    public bool Hit(int x, int y)
    {
      return (Math.Abs((int)this.x - x) <= 2) && (Math.Abs((int)this.y - y) <= 2);
    }
  }
}
