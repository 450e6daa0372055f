namespace com.evrodex.cryptoki {
    /// <summary>
    /// A session that the module opened on a token.
    /// </summary>
    public class Session {
        internal ulong _handle;

        internal Session(ulong handle) {
            _handle = handle;
        }
    }
}
