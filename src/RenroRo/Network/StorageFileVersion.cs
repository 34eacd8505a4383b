using System;

namespace RenroRo.Network
{
    internal class StorageFileVersion
    {
    }
}
