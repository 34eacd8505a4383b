using System;

namespace RenroRo.Network
{
    internal struct DynamicLoaderCell
    {
    }
}
