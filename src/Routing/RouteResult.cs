using System;

namespace Routing
{
    internal class RouteResult
    {
    }
}
