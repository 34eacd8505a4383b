using System;

namespace Routing
{
    internal class ResultFlagTable
    {
    }
}
