using System;

namespace Routing
{
    internal class Bounds
    {
    }
}
