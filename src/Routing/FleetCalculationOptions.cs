using System;

namespace Routing
{
    internal class FleetCalculationOptions
    {
    }
}
