/*
 * Provides a base for graphic artefacts placed at a rectangle and stamped with an integer
 * timestamp, a comparer that orders them by top and then by left, and an exception type for
 * parsing errors. Equality and hashing use only the location, so artefacts at the same rectangle
 * are equal whatever their timestamps or subclasses. Write emits one text line: left, top, width,
 * height and timestamp separated by spaces, then the subclass's own data from WriteImpl.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using JetBrains.TextControl.Markup;

namespace JetBrains.TextControl.Graphics
{
  public abstract class GraphicArtefact
  {
    private int myTimestamp;
    private readonly Rect myLocation;

    protected abstract void WriteImpl(TextWriter writer);

    public GraphicArtefact(Rect location)
    {
      myLocation = location;
      // The timestamp starts at -1 until it is set.
      myTimestamp = -1;
    }

    public int Timestamp
    {
      get { return myTimestamp; }
      set { myTimestamp = value; }
    }

    public Rect Location
    {
      get { return myLocation; }
    }

    public override string ToString()
    {
      return myLocation + "@" + myTimestamp;
    }

    public override bool Equals(object obj)
    {
      GraphicArtefact artefact = obj as GraphicArtefact;
      if (artefact == null) return false;
      return myLocation.Equals(artefact.myLocation);
    }

    public override int GetHashCode()
    {
      return myLocation.GetHashCode();
    }

    /// <summary>
    /// Fields are written in the same order they are listed here, and WriteImpl appends after the
    /// trailing space, before the line break.
    /// </summary>
    public void Write(TextWriter writer)
    {
      writer.Write(myLocation.Left.Value);
      writer.Write(' ');
      writer.Write(myLocation.Top.Value);
      writer.Write(' ');
      writer.Write(myLocation.Width.Value);
      writer.Write(' ');
      writer.Write(myLocation.Height.Value);
      writer.Write(' ');
      writer.Write(myTimestamp);
      writer.Write(' ');
      WriteImpl(writer);
      writer.WriteLine();
    }

    /// <summary>
    /// It is virtual so a subclass can supply its own comparison; the default is whole-location
    /// equality.
    /// </summary>
    public virtual bool EqualsOverPoint(GraphicArtefact artefact)
    {
      return Equals(artefact);
    }
  }

  internal class GraphicArtefactComparer : IComparer
  {
    public static readonly GraphicArtefactComparer INSTANCE = new GraphicArtefactComparer();

    public int Compare(object o1, object o2)
    {
      GraphicArtefact artefact1 = o1 as GraphicArtefact;
      GraphicArtefact artefact2 = o2 as GraphicArtefact;
      // Rows come first, then columns: (top 5, left 30) sorts before (top 10, left 0).
      int result = artefact1.Location.Top.CompareTo(artefact2.Location.Top);
      if (result == 0)
        return artefact1.Location.Left.CompareTo(artefact2.Location.Left);
      return result;
    }
  }

  internal class ParsingErrorException : Exception
  {
    public ParsingErrorException()
    {}
  }
}
