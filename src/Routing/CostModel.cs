using System;

namespace Routing
{
    internal class CostModel
    {
    }
}
