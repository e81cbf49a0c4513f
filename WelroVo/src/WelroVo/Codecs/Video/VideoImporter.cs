/*
 * Rejects every import with NotSupportedException; LockObject returns the instance itself.
 */
using System;

namespace WelroVo.Codecs.Video
{

  internal class VideoImporter : IImporter, ICodecBase
  {
    public object LockObject() => this;

    public bool Import(ImportArguments args)
    {
      throw new NotSupportedException();
    }
  }
}
