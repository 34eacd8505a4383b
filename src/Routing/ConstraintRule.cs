using System;

namespace Routing
{
    internal class ConstraintRule
    {
    }
}
