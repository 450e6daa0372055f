/// <summary>
/// Converts a string to a native character pointer, logs it through cLogTrace, then frees that
/// pointer.
/// </summary>
class LoggerClass
{
    public static unsafe void log(string s)
    {
        var ss = Module1.StringToCharPtr(s);
        Module1.cLogTrace(ss);
        Module1.free(ss);
    }
}
