using System;

namespace RenroRo.Shared
{
    internal class Polyline2
    {
    }
}
