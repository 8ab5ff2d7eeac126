/*
 * Fixed GUIDs for the AppTunnel WFP provider, its sublayer and four callouts (connect-redirect and
 * connect-authorization, each for IPv4 and IPv6). DynamicWfpSession adds and deletes these by key,
 * and the inspector matches committed filters against the provider and sublayer keys.
 */
namespace AppTunnel.WfpControl
{
    public static class AppTunnelWfpGuids
    {
        public static readonly Guid Provider = Guid.Parse("2C0D45BF-DDBC-4A00-AA2B-E251BE84277E");
        public static readonly Guid Sublayer = Guid.Parse("FFC87BE3-843E-4B62-A260-AFC8348FDEA6");
        public static readonly Guid ConnectRedirectV4 = Guid.Parse("91F9A1D3-4D16-4D3A-8A10-9993CB410F24");
        public static readonly Guid ConnectRedirectV6 = Guid.Parse("23D7F714-C0BD-4887-8EF6-69FD1F9D6280");
        public static readonly Guid AuthConnectV4 = Guid.Parse("9F16D278-ED51-486C-8846-3FF7D75E3E27");
        public static readonly Guid AuthConnectV6 = Guid.Parse("EE06E2BD-DE2F-4926-9871-83C14C7D2D37");

        /// <summary>
        /// DynamicWfpSession always tries to delete these four filter keys during cleanup. The
        /// filters it adds get keys derived per APP_ID by WfpAppFilterKeys.
        /// </summary>
        public static readonly Guid FilterConnectRedirectV4 = Guid.Parse("1FEBABD4-0656-4EEA-9D11-A208E485D8B9");
        public static readonly Guid FilterConnectRedirectV6 = Guid.Parse("CD39A698-D2BF-4A45-8C9D-E1AACE339164");
        public static readonly Guid FilterAuthConnectV4 = Guid.Parse("F81A224B-B848-42C8-8A99-370C09D42517");
        public static readonly Guid FilterAuthConnectV6 = Guid.Parse("2F94CB67-4B3D-4ECD-96B8-7CBFD9193A7A");
    }
}
