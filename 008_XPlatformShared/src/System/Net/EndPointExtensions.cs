/*
 * Returns the textual IP address of an IPEndPoint.
 */
namespace System.Net
{
    public static class EndPointExtensions
    {
        public static string AddressString(this IPEndPoint val)
        {
            return val.Address.ToString();
        }
    }
}
