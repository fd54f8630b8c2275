using System;

namespace Peldera.Infra
{
    /// <summary>
    /// Reads the files of an archive. Callers use the members of the reader itself, such as those of
    /// <see cref="ZipReader"/>.
    /// </summary>
    public interface IArchiveReader : IDisposable
    {
    }
}
