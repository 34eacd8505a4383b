using System;

namespace Routing
{
    internal class RouteSchedule
    {
    }
}
