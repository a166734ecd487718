/*
 * A vehicle is kept only when it is a seat and also has an internal actor, a flight actor or a
 * player passenger.
 */
namespace ArenaPvP
{
    public static class WorldCleanupRules
    {
        public static bool PreserveVehicle(bool seat, bool internalActor, bool flightActor, bool playerPassenger)
        {
            return seat && (internalActor || flightActor || playerPassenger);
        }
    }
}
