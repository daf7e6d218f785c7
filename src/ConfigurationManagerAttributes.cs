/*
 * Settings attributes handed to a config entry as a description tag. Plugin marks its
 * server-controlled entries with IsAdminOnly, which the config tools and Jotunn read by name.
 */
namespace AmmoVariants
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
