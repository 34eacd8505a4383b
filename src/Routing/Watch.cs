using System;

namespace Routing
{
    internal class Watch
    {
    }
}
