using System;

namespace Routing
{
    internal class RouteVisit
    {
    }
}
