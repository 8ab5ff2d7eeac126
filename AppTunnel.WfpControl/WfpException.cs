namespace AppTunnel.WfpControl
{
    /// <summary>A fwpuclnt.dll call returned a non-zero status (FWP_E_* HRESULT or Win32 error).</summary>
    public sealed class WfpException : Exception
    {
        public WfpException(string operation, uint status)
            : base($"{operation} failed with WFP status 0x{status:X8}.")
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(operation);
            Operation = operation;
            Status = status;
            // HResult carries the raw status, so callers can match FWP_E_* codes without reading
            // Status.
            HResult = unchecked((int)status);
        }

        public string Operation { get; }

        public uint Status { get; }
    }
}
