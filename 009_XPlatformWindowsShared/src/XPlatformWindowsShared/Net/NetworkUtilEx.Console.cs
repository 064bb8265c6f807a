using System;

namespace XPlatformWindowsShared.Net
{
    public static partial class NetworkUtilEx
    {
        /// <summary>The name of the user the program runs as (the console's default sign-in).</summary>
        public static string GetUserName()
        {
            return Environment.UserName;
        }
    }
}
