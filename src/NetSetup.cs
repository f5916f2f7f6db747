/*
 * Adds TLS 1.3 and 1.2 to the process-wide protocol set, keeping what is already enabled; where
 * TLS 1.3 is unsupported, it adds only 1.2.
 */
using System;
using System.Net;

namespace Cappy
{
    // 古い既定値のままだと TLS 1.2 以降で話せないので、使える新しいものを足す。
    internal static class NetSetup
    {
        public static void EnsureModernTls()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
        }
    }
}
