/*
 * Builds a hierarchy of levels, each half the size of the one above and rounded up, in which every
 * parent holds the minimum of its children. Values are sent or received as bits through the shared
 * J2K object. The writer uses WriteTree and WriteIsGreaterThan, and the reader uses ReadTree,
 * IsGreaterThan and Value. Known, ValuesSoFar and Initialised keep partial progress, so a later
 * query with a larger threshold resumes where the last one stopped.
 */
namespace WelroVo.InternalCodecs.JPEG2000
{
  using System;

  internal class TagTree
  {
    public int[,] ActualValues;
    // this records which coordinates we have read.
    public bool[,] Initialised;
    readonly J2K j2k;
    // after this value is determined the results are cached in these four arrays
    public bool[,] Known;
    TagTree LevelDown;
    public int[,] ValuesSoFar;
    // track width/height independently
    // we could do this by another tag;tree but this is easier.
    public int Width, Height;
    private TagTree(J2K j) { j2k = j; }
    internal TagTree Clone()
    {
      var clnd = this.MemberwiseClone() as TagTree;
      clnd.ValuesSoFar = this.ValuesSoFar.Clone() as int[,];
      clnd.Known = this.Known.Clone() as bool[,];
      clnd.Initialised = this.Initialised.Clone() as bool[,];
      if (this.LevelDown != null)
        this.LevelDown = this.LevelDown.Clone();
      return clnd;
    }
    /// <summary>
    /// This no more than sets up the tree elements.
    /// </summary>
    public static TagTree WriteTree(int x, int y, int[,] values, J2K j)
    {
      var q = new TagTree(j) { Width = x, Height = y, Known = new bool[x, y], ActualValues = values, Initialised = new bool[x, y], ValuesSoFar = new int[x, y]};
      // create an array with dimensions x and y
      if (x > 1 || y > 1)
      {
        // Parent size is the child size divided by two, rounded up, so 5x3 gives 3x2; the checks
        // below handle edge cells that have fewer than four children.
        var cutDown = new int[(x + 1) / 2, (y + 1) / 2];
        for (var i = 0; i < (x + 1) / 2; i++)
        {
          for (var j1 = 0; j1 < (y + 1) / 2; j1++)
          {
            cutDown[i, j1] = values[i * 2, j1 * 2];
            var r = i * 2 + 1 < x && j1 * 2 + 1 < y;
            if (i * 2 + 1 < x)
              cutDown[i, j1] = Math.Min(cutDown[i, j1], values[i * 2 + 1, j1 * 2]);
            if (j1 * 2 + 1 < y)
              cutDown[i, j1] = Math.Min(cutDown[i, j1], values[i * 2, j1 * 2 + 1]);
            if (r)
              cutDown[i, j1] = Math.Min(cutDown[i, j1], values[i * 2 + 1, j1 * 2 + 1]);
          }
        }
        // Recursion stops once both dimensions are 1, giving a single root.
        q.LevelDown = WriteTree((x + 1) / 2, (y + 1) / 2, cutDown, j);
      }
      return q;
    }

    /// <summary>
    /// Settles the parent first, then counts up from the parent's value, emitting a 0 per increment
    /// and a 1 when the actual value is reached, and stops early once the count exceeds val.
    /// </summary>
    internal bool WriteIsGreaterThan(int x, int y, int val){
      if (Known[x,y]){
        return ActualValues[x, y] > val;
      }
      if (ValuesSoFar[x, y] > val)
        return true;
      if (LevelDown != null)
      {
        if (LevelDown.WriteIsGreaterThan(x / 2, y / 2, val))
          return true;
        if (!Initialised[x, y])
        {
          Initialised[x, y] = true;
          // A child can start at its parent's value because the parent holds the minimum of its
          // children.
          ValuesSoFar[x, y] = LevelDown.Value(x/2, y/2);
        }
        if (!LevelDown.Known[x / 2, y / 2])
        {
          LevelDown.Known[x / 2, y / 2] = true;
          j2k.PutBit(1);
        }
      }
      while (true)
      {
        // Example with parent 2, actual 4 and val 5: bits 0,0,1 are emitted and the method returns
        // false; with val 3 only 0,0 are emitted and it returns true, leaving the 1 for a later
        // call.
        if (ValuesSoFar[x, y] >= ActualValues[x, y] || ValuesSoFar[x, y] > val)
        {
          if (ValuesSoFar[x, y] > val)
            return true;
          j2k.PutBit(1);
          Known[x, y] = true;
          return false;
        }
        ValuesSoFar[x, y]++;
        j2k.PutBit(0);
      }
    }

    public static TagTree ReadTree(int x, int y, J2K j){
      // ActualValues stays null on the decoding side; values come only from bits read.
      var q = new TagTree(j){Width = x, Height = y, ValuesSoFar = new int[x,y], Known = new bool [x,y], ActualValues = null, Initialised = new bool [x,y]};
      // create an array with dimensions x and y
      if (x > 1 || y > 1)
        q.LevelDown = ReadTree((x + 1) / 2, (y + 1) / 2, j);
      else if (y<=1){
        q.Initialised[0, 0] = true;
      }
      return q;
    }
    /// <summary>
    /// Fully decodes one value, starting from the parent's value and adding the result of
    /// j2k.CountBits(1).
    /// </summary>
    public int Value(int x, int y)
    {
      if (Known[x,y]){
        return ValuesSoFar[x, y];
      }
      if (LevelDown != null)
      {
        ValuesSoFar[x, y] = LevelDown.Value(x / 2, y / 2);
        Initialised[x, y] = true;
      }
      ValuesSoFar[x, y] += j2k.CountBits(1);
      Known[x, y] = true;
      return ValuesSoFar[x, y];
    }

    public bool IsGreaterThan(int x, int y, int val){
      if (ValuesSoFar[x, y] > val)
        return true;
      if (Known[x, y])
        return ValuesSoFar[x,y] > val;
      if (LevelDown != null)
      {
        if (LevelDown.IsGreaterThan(x / 2, y / 2, val))
          return true;
      }
      if (!Initialised[x, y])
      {
        Initialised[x, y] = true;
        ValuesSoFar[x, y] = LevelDown.Value(x/2, y/2);
      }
      // Each 0 bit read raises the lower bound by one, matching the 0s the writer emits, and a 1
      // bit marks the value as final.
      var i = j2k.GetBit();
      while (i != 1)
      {
        ValuesSoFar[x, y]++;
        if (ValuesSoFar[x, y] > val)
          return true;
        i = j2k.GetBit();
      }
      Known[x, y] = true;
      return ValuesSoFar[x, y] > val;
    }
  }
}
