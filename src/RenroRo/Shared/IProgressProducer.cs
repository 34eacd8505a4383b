using System;

namespace RenroRo.Shared
{
    internal interface IProgressProducer
    {
    }
}
