/*
 * Holds optional role and user lists for read and admin access plus an optional temporary path,
 * with no behaviour of its own.
 */
namespace XPlatformShared
{
    public class SecurityProperties
    {
        public string[]? ReadRoles { get; set; }

        public string[]? ReadUsers { get; set; }

        public string[]? AdminRoles { get; set; }

        public string[]? AdminUsers { get; set; }

        public string? TempPath { get; set; }
    }
}
