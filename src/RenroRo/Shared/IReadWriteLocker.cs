using System;

namespace RenroRo.Shared
{
    internal interface IReadWriteLocker
    {
    }
}
