/*
 * Holds an immutable array of rows, each pairing a 16-bit action value with a metadata blob; both
 * the container and its rows only hand back the values they were constructed with.
 */
using System;

using JetBrains.dataStructures;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Access
{
  public class SecurityProperties
  {
    private readonly ImmutableArray<Row> myRows;
    public SecurityProperties(ImmutableArray<Row> rows)
    {
      myRows = rows;
    }

    public ImmutableArray<Row> Rows
    {
      get { return myRows; }
    }

    public class Row
    {
      private readonly ushort myAction;
      private readonly MetadataBlob myPermissionSetBlob;

      /// <summary>
      /// Both values are stored exactly as given, with no checks, so a null blob is returned as
      /// null.
      /// </summary>
      public Row(ushort action, MetadataBlob permissionSetBlob)
      {
        myAction = action;
        myPermissionSetBlob = permissionSetBlob;
      }

      public ushort Action
      {
        get { return myAction; }
      }

      public MetadataBlob PermissionSetBlob
      {
        get { return myPermissionSetBlob; }
      }
    }
  }
}
