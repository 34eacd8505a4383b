using System;

namespace RenroRo.Shared
{
    internal class ReadWriteLocker : IReadWriteLocker
    {
    }
}
