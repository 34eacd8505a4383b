using System;

namespace App.Routing
{
    internal class StackInt
    {
    }
}
