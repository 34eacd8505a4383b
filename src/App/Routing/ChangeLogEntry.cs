namespace App.Routing
{
    /// <summary>
    /// One logged change of a road graph: the call made and the call that undoes it.
    /// </summary>
    internal class ChangeLogEntry
    {
        public string Method;
        public object[] MethodArguments;
        public string UndoMethod;
        public object[] UndoArguments;
    }
}
