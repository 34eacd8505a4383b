using System;

namespace Routing
{
    internal class CostFunction
    {
    }
}
