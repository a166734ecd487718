// Stand-in for the game's (RoR2) team catalog.
namespace RoR2
{
    public static class TeamCatalog
    {
    }
}
