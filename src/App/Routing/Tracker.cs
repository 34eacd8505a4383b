using System;

namespace App.Routing
{
    internal class Tracker<T>
    {
    }
}
