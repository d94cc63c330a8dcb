/*
 * Holds the code that a setting's RoutingWayTypeID carries when its routing way is remote.
 */
namespace OBRIVIA
{
    public class Enums
    {
        public class AbhRoutingWayType
        {
            public const string Remote = "2";
        }
    }
}
