namespace SelriLio
{
    /// <summary>
    /// Writes to the trace listeners only, never to standard output, which DalteRo keeps for its replies.
    /// </summary>
    public static class Logger
    {
        public static void Log(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "SelriLio");
        }
    }
}
