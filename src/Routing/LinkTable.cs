using System;

namespace Routing
{
    internal class LinkTable
    {
    }
}
