using System;

namespace RenroRo.Shared
{
    internal class Crc32Calculator
    {
    }
}
