/*
 * Turns the shared TCP filter templates into per-application filter definitions. Each copy gets
 * the executable's short name appended to its display name and a filter key derived from the
 * template key and the APP_ID. Because the key is a deterministic hash,
 * ConfigureSelectedApplications, its pre-delete step and WfpCommittedFilterInspector.Verify all
 * compute the same keys independently, without storing them.
 */
using System.Security.Cryptography;
using System.Text;

namespace AppTunnel.WfpControl
{
    internal static class WfpAppFilterKeys
    {
        public static Guid Derive(Guid baseFilterKey, string applicationId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
            // The hash input is the template key as 32 hex digits, a bar, then the APP_ID trimmed
            // and upper-cased, encoded as UTF-16. So " c:\tools\app.exe" and "C:\TOOLS\APP.EXE"
            // yield the same key.
            byte[] source = SHA256.HashData(Encoding.Unicode.GetBytes(
                baseFilterKey.ToString("N") + "|" + applicationId.Trim().ToUpperInvariant()));
            Span<byte> guidBytes = stackalloc byte[16];
            // Only the first 16 of the 32 hash bytes are used. Bytes 6 and 8 get fixed high bits;
            // the rest come straight from the hash.
            source.AsSpan(0, 16).CopyTo(guidBytes);
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50); // Deterministic version-5-style identifier.
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
            return new Guid(guidBytes);
        }

        public static IReadOnlyList<WfpFilterDefinition> CreateDefinitionsForApplication(string applicationId)
        {
            var definitions = new List<WfpFilterDefinition>(WfpFilterDefinitions.TcpTemplates.Count);
            foreach (WfpFilterDefinition template in WfpFilterDefinitions.TcpTemplates)
            {
                // The record copy keeps the template's layer, callout, action, flags and condition
                // key, replacing only the name and key.
                definitions.Add(template with
                {
                    Name = template.Name + " [" + SanitizeName(applicationId) + "]",
                    FilterKey = Derive(template.FilterKey, applicationId)
                });
            }
            return definitions;
        }

        private static string SanitizeName(string applicationId)
        {
            string leaf = applicationId;
            // Keeps the text after the last backslash or slash and caps it at 64 characters, so
            // "\device\harddiskvolume1\tools\app.exe" becomes "app.exe". A string ending in a
            // separator is kept whole.
            int separator = Math.Max(applicationId.LastIndexOf('\\'), applicationId.LastIndexOf('/'));
            if (separator >= 0 && separator + 1 < applicationId.Length)
            {
                leaf = applicationId[(separator + 1)..];
            }
            return leaf.Length <= 64 ? leaf : leaf[..64];
        }
    }
}
