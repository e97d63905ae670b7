/*
 * Holds the morph settings as a typed DataSet with one MorphOptions table, whose rows carry an
 * image extension, a frame count and a frame rate, keyed by OptionID; rows are added with
 * AddMorphOptionsRow and looked up with FindByOptionID.
 */
using System;
using System.Data;

namespace Morph2
{
  /// <summary>
  /// Options -> The settings kept in options.xml: one MorphOptions row for each OptionID.
  /// </summary>
  public class Options : DataSet
  {
    private MorphOptionsDataTable tableMorphOptions;

    public Options()
    {
      this.DataSetName = "Options";
      this.tableMorphOptions = new MorphOptionsDataTable();
      this.Tables.Add(this.tableMorphOptions);
    }

    public MorphOptionsDataTable MorphOptions
    {
      get { return this.tableMorphOptions; }
    }

    public class MorphOptionsDataTable : DataTable
    {
      public MorphOptionsDataTable() : base("MorphOptions")
      {
        this.Columns.Add("ImageExt", typeof(string));
        this.Columns.Add("Frames", typeof(int));
        this.Columns.Add("FrameRate", typeof(int));
        // OptionID is added last, so it is the fourth column; as the primary key it lets Rows.Find
        // look rows up and makes Rows.Add throw on a second row with the same OptionID.
        this.PrimaryKey = new DataColumn[] {this.Columns.Add("OptionID", typeof(string))};
      }

      public MorphOptionsRow AddMorphOptionsRow(string ImageExt, int Frames, int FrameRate, string OptionID)
      {
        MorphOptionsRow row = (MorphOptionsRow)this.NewRow();
        // ItemArray fills the columns in the order the constructor added them, so the arguments
        // must stay in the order ImageExt, Frames, FrameRate, OptionID.
        row.ItemArray = new object[] {ImageExt, Frames, FrameRate, OptionID};
        this.Rows.Add(row);
        return row;
      }

      public MorphOptionsRow FindByOptionID(string OptionID)
      {
        // Returns null when no row has that OptionID.
        return (MorphOptionsRow)this.Rows.Find(OptionID);
      }

      protected override Type GetRowType()
      {
        return typeof(MorphOptionsRow);
      }

      /// <summary>
      /// With GetRowType, makes the rows this table creates MorphOptionsRow objects, so the casts
      /// in AddMorphOptionsRow and FindByOptionID hold.
      /// </summary>
      protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
      {
        return new MorphOptionsRow(builder);
      }
    }

    public class MorphOptionsRow : DataRow
    {
      internal MorphOptionsRow(DataRowBuilder builder) : base(builder)
      {
      }

      public string ImageExt
      {
        // A cell left empty holds DBNull, and the cast then throws InvalidCastException; Frames
        // and FrameRate behave the same way.
        get { return (string)this["ImageExt"]; }
        set { this["ImageExt"] = value; }
      }

      public int Frames
      {
        get { return (int)this["Frames"]; }
        set { this["Frames"] = value; }
      }

      public int FrameRate
      {
        get { return (int)this["FrameRate"]; }
        set { this["FrameRate"] = value; }
      }
    }
  }
}
