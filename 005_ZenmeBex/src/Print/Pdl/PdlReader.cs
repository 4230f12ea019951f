using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using ZenmeBex.Print.Entities;

namespace ZenmeBex.Print.Pdl;

internal class PdlReader : BinaryReader
{
  /// <summary>
  /// Disposing this reader also disposes the input stream, because the base constructor does not
  /// leave it open.
  /// </summary>
  public PdlReader(Stream input) : base(input)
  {
  }

  public PageDescriptionLanguage DetectedPdl { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void DetectPdlFromCdca(byte[] buffer)
  {

  }
}
