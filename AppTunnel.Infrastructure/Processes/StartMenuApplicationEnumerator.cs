using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AppTunnel.Core.Models;

namespace AppTunnel.Infrastructure.Processes;

/// <summary>
/// Programs that the user's Start Menu links to (per-user and all-users "Programs"
/// folders), read from the .lnk files' LinkInfo (MS-SHLLINK) local target path.
/// </summary>
public static class StartMenuApplicationEnumerator
{
    /// <summary>
    /// A valid link file starts with its header size, 0x4C, stored as a little-endian Int32.
    /// </summary>
    private const int ShellLinkHeaderSize = 0x4C;
    private const uint HasLinkTargetIdList = 0x1;
    private const uint HasLinkInfo = 0x2;
    private const uint VolumeIdAndLocalBasePath = 0x1;

    public static IReadOnlyList<RunningApplication> Enumerate()
    {
        var applications = new List<RunningApplication>();
        // Inaccessible subfolders are skipped instead of aborting the walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var folder in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                 })
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                continue;
            }

            foreach (var shortcut in Directory.EnumerateFiles(folder, "*.lnk", options))
            {
                var target = TryReadTargetPath(shortcut);
                // Only existing .exe targets that pass both system filters are kept. A target
                // linked from both folders appears twice.
                if (target is null ||
                    !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(target) ||
                    SystemProcessFilter.IsSystemProcessName(target) ||
                    SystemProcessFilter.IsWindowsSystemPath(target))
                {
                    continue;
                }

                var processName = Path.GetFileName(target);
                // The shortcut's file name is the fallback display name when the executable has no
                // version text.
                applications.Add(new RunningApplication(
                    ApplicationDisplayName.Resolve(target, Path.GetFileNameWithoutExtension(shortcut), processName),
                    processName,
                    target,
                    0,
                    string.Empty));
            }
        }

        return applications;
    }

    private static string? TryReadTargetPath(string shortcutPath)
    {
        byte[] data;
        try
        {
            data = File.ReadAllBytes(shortcutPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (data.Length < ShellLinkHeaderSize ||
            BinaryPrimitives.ReadInt32LittleEndian(data) != ShellLinkHeaderSize)
        {
            return null;
        }

        // Link flags are the UInt32 at header offset 0x14.
        var linkFlags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x14));
        var offset = ShellLinkHeaderSize;
        if ((linkFlags & HasLinkTargetIdList) != 0)
        {
            if (offset + 2 > data.Length)
            {
                return null;
            }

            // A present ID list is skipped as a UInt16 size plus that many bytes. For example,
            // size 0x14 moves the offset from 0x4C to 0x62.
            offset += 2 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
        }

        // 0x1C bytes is the smallest LinkInfo header this code reads.
        if ((linkFlags & HasLinkInfo) == 0 || offset + 0x1C > data.Length)
        {
            return null;
        }

        var linkInfoSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
        // LinkInfo is bounded by the file length, so every later read stays inside linkInfo.
        if (linkInfoSize < 0x1C || linkInfoSize > data.Length - offset)
        {
            return null;
        }

        var linkInfo = data.AsSpan(offset, linkInfoSize);
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(linkInfo[4..]);
        var infoFlags = BinaryPrimitives.ReadUInt32LittleEndian(linkInfo[8..]);
        if ((infoFlags & VolumeIdAndLocalBasePath) == 0)
        {
            return null;
        }

        // A header of at least 0x24 bytes has Unicode offset fields at 0x1C and 0x20; otherwise
        // the ANSI fields at 0x10 and 0x18 are used.
        var unicode = headerSize >= 0x24 && linkInfoSize >= 0x24;
        var basePath = ReadString(linkInfo, unicode ? 0x1C : 0x10, unicode);
        var suffix = ReadString(linkInfo, unicode ? 0x20 : 0x18, unicode);
        return string.IsNullOrWhiteSpace(basePath) ? null : basePath + suffix;
    }

    private static string? ReadString(ReadOnlySpan<byte> linkInfo, int offsetField, bool unicode)
    {
        var start = BinaryPrimitives.ReadInt32LittleEndian(linkInfo[offsetField..]);
        // Offsets are relative to the start of LinkInfo; zero or out of range means the string is
        // absent.
        if (start <= 0 || start >= linkInfo.Length)
        {
            return null;
        }

        var text = linkInfo[start..];
        if (!unicode)
        {
            var end = text.IndexOf((byte)0);
            // ANSI text uses the current culture's code page, or Latin1 when none is available. A
            // string without a terminator yields null.
            var ansi = CodePagesEncodingProvider.Instance.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            return end < 0 ? null : (ansi ?? Encoding.Latin1).GetString(text[..end]);
        }

        // The UTF-16 terminator is two zero bytes at an even position.
        for (var i = 0; i + 1 < text.Length; i += 2)
        {
            if (text[i] == 0 && text[i + 1] == 0)
            {
                return Encoding.Unicode.GetString(text[..i]);
            }
        }

        return null;
    }
}
