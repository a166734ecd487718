// Stand-in for the mod loader's (BepInEx) config entry base.
namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
    }
}
