// Stand-in of the other multishot mod, for the tests: its plug-in and the two piercing entries
// that the mod finds by name in an assembly called BowSecondaryMultishot.
using BepInEx;
using BepInEx.Configuration;

namespace BowSecondaryMultishot
{
    [BepInPlugin("com.example.bowsecondarymultishot", "BowSecondaryMultishot", "1.0.0")]
    public class BowSecondaryMultishotPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> PiercingArrows, PierceNormalShots;

        private void Awake()
        {
            PiercingArrows = Config.Bind("Piercing", "PiercingArrows", false, "Secondary shots pierce.");
            PierceNormalShots = Config.Bind("Piercing", "PierceNormalShots", false, "Normal shots pierce.");
        }
    }
}
