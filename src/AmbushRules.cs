/*
 * Ambushes start only outside both the facility and the ship; the facility, or the ship with its
 * doors closed, is safe.
 */
namespace LorsaLio
{
    internal static class AmbushRules
    {
        internal static bool Safe(bool insideFacility, bool insideShip, bool doorsClosed) { return insideFacility || (insideShip && doorsClosed); }
        internal static bool CanStart(bool insideFacility, bool insideShip) { return !insideFacility && !insideShip; }
    }
}
