/*
 * Format version that a serialized catalogue header must match before it can be read.
 */
using System;

namespace JetBrains.Application.Parts.SerializedCatalogue
{
  public static class SerializedCatalogueConstants
  {
    public const UInt32 VERSION = 1;
  }
}
