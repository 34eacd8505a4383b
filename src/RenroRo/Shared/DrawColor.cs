using System;

namespace RenroRo.Shared
{
    internal class DrawColor
    {
    }
}
