/*
 * Random-access byte source contract shared by the readers and views.
 */
namespace FileRecovery.Core;

public interface IByteSource
{
    long Length { get; }
    void Read(long pos, Span<byte> buf);
}
