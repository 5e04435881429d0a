/*
 * Reports the network as available when an HTTP request to a fixed connectivity-check address
 * opens without error, and as unavailable on any exception.
 */
using System.Net;

namespace FLMManaged
{
    public class NetworkStatus
    {
        public static bool IsNetworkAvailable(bool wifiOnly)
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead("http://google.com/generate_204"))
                    return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
