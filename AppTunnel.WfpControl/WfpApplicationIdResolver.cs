/*
 * Resolves a path to its full form, checks that the file exists, gets the APP_ID blob from
 * FwpmGetAppIdFromFileName0 and decodes it as UTF-16 text without trailing NULs. The blob is freed
 * in a finally block whether decoding succeeds or throws. Unlike DynamicWfpSession.ReadAppId, an
 * empty blob is an error here rather than a placeholder.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AppTunnel.WfpControl
{
    /// <summary>
    /// Converts an executable path into the text of its WFP APP_ID.
    /// This deliberately reuses the Windows Filtering Engine canonicalisation in fwpuclnt.dll.
    /// </summary>
    public static class WfpApplicationIdResolver
    {
        public static string Resolve(string executablePath)
        {
            string fullPath = Path.GetFullPath(executablePath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Selected executable does not exist.", fullPath);
            }

            // A failing status throws before the try, so the finally block only ever frees a
            // pointer the call actually returned.
            Check(WfpNative.FwpmGetAppIdFromFileName0(fullPath, out IntPtr appIdPointer), "FwpmGetAppIdFromFileName0");
            try
            {
                var blob = Marshal.PtrToStructure<WfpNative.FwpByteBlob>(appIdPointer);
                if (blob.Size == 0 || blob.Data == IntPtr.Zero)
                {
                    throw new InvalidOperationException("WFP returned an empty application identifier.");
                }

                byte[] bytes = new byte[blob.Size];
                Marshal.Copy(blob.Data, bytes, 0, bytes.Length);
                return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            }
            finally
            {
                WfpNative.FwpmFreeMemory0(ref appIdPointer);
            }
        }

        private static void Check(uint status, string operation)
        {
            if (status != WfpNative.Success)
            {
                throw new WfpException(operation, status);
            }
        }
    }
}
