using System;

namespace RenroRo.Shared
{
    internal static class MyMath
    {
    }
}
