using System;

namespace RenroRo.Tasks
{
    internal class TaskJob
    {
    }
}
