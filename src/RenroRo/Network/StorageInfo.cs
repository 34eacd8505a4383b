using System;

namespace RenroRo.Network
{
    public class StorageInfo
    {
    }
}
