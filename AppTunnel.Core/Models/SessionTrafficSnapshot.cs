using System.Buffers.Binary;

namespace AppTunnel.Core.Models;

/// <summary>
/// Трафик сессии: байты восходящего (upload) и нисходящего (download)
/// потока с начала сессии.
/// Формат — фиксированный 16-байт payload: два little-endian Int64 без
/// метаданных.
/// </summary>
public readonly record struct SessionTrafficSnapshot(long BytesUploaded, long BytesDownloaded)
{
    /// <summary>
    /// Two Int64 fields of 8 bytes each; a file with fewer bytes reads as Zero.
    /// </summary>
    public const int PayloadLength = 16;

    private const int UploadOffset = 0;
    /// <summary>
    /// Bytes 0-7 hold upload and bytes 8-15 hold download. Both are little-endian whatever the
    /// machine's byte order.
    /// </summary>
    private const int DownloadOffset = UploadOffset + 8;

    public static SessionTrafficSnapshot Zero { get; } = new(0, 0);

    /// <summary>
    /// %ProgramData%\AppTunnel\runtime\session-traffic.bin; каталог
    /// создаётся, если его ещё нет.
    /// </summary>
    public static string ResolveDefaultPath()
    {
        var directoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AppTunnel",
            "runtime");
        // The directory is created here so callers can open the returned path without checking for
        // it first.
        Directory.CreateDirectory(directoryPath);
        return Path.Combine(directoryPath, "session-traffic.bin");
    }

    /// <summary>
    /// Атомарная запись снимка: payload (фиксированный 16-байт формат без
    /// метаданных) сначала в соседний .tmp, затем File.Replace либо
    /// File.Move поверх целевого пути.
    /// </summary>
    public static void Write(string path, long bytesUploaded, long bytesDownloaded)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var payload = new byte[PayloadLength];
        BinaryPrimitives.WriteInt64LittleEndian(
            payload.AsSpan(UploadOffset, 8),
            bytesUploaded);
        BinaryPrimitives.WriteInt64LittleEndian(
            payload.AsSpan(DownloadOffset, 8),
            bytesDownloaded);

        var directoryName = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }

        // The temporary file sits beside the target, so the Replace or Move below stays within one
        // directory.
        var temporaryPath = path + ".tmp";
        using (var stream = new FileStream(
                   temporaryPath,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.Read))
        {
            stream.Write(payload, 0, payload.Length);
            // The bytes reach the disk before the target is swapped, so the swap never exposes a
            // half-written payload.
            stream.Flush(flushToDisk: true);
        }

        try
        {
            // File.Replace needs an existing destination, so the first write goes through
            // File.Move instead.
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        catch (IOException)
        {
            // File.Replace can fail on some filesystems — fall back to an
            // overwriting copy and drop the temporary file.
            File.Copy(temporaryPath, path, overwrite: true);
            // Copy leaves the temporary file behind, so it is removed here and a failure to remove
            // it is ignored.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Чтение снимка: Zero, если файл ещё не создан, короче PayloadLength
    /// или не удалось прочитать.
    /// </summary>
    public static SessionTrafficSnapshot Read(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Zero;
        }

        try
        {
            // ReadWrite and Delete sharing let a writer replace the file while this read is open.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var bytes = new byte[PayloadLength];
            // This is a single Read call; if it returns fewer than 16 bytes, the result is Zero.
            var read = stream.Read(bytes, 0, bytes.Length);
            // Короткий файл — мусор того же класса, что и отсутствие файла.
            if (read < PayloadLength)
            {
                return Zero;
            }

            return new SessionTrafficSnapshot(
                BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(UploadOffset, 8)),
                BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(DownloadOffset, 8)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked or denied file reads as Zero instead of throwing.
            return Zero;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // A leftover .tmp is harmless: the snapshot itself is already on disk.
        }
    }
}
