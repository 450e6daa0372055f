namespace e
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An error met while the module loads.
    /// </summary>
    [Serializable()]
    class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
