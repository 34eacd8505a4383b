using System;

namespace RenroRo.Shared
{
    public class RouteEventArgs : EventArgs
    {
    }
}
