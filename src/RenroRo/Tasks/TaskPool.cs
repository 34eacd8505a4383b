using System;

namespace RenroRo.Tasks
{
    internal class TaskPool
    {
    }
}
