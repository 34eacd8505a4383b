using System;

namespace RenroRo.FleetRoute
{
    public class FleetResult
    {
    }
}
