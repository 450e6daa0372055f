/*
 * Defines a module-load exception that carries a second, nested exception beside the usual inner
 * one. ToString prints both between labelled start and end markers. Serialization stores the
 * nested exception under the "NestedException" key: GetObjectData writes it and the protected
 * constructor reads it back.
 */
namespace e
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Security.Permissions;

    [Serializable()]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private System.Exception m_nestedException;

        /// <summary>
        /// Placeholders: {0} is the runtime type, {1} the message, {2} the inner exception shown as
        /// the primary one, and {3} the nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        public System.Exception NestedException
        {
            get
            {
                return m_nestedException;
            }
            set
            {
                m_nestedException = value;
            }
        }

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key must match the one written in GetObjectData, or GetValue throws during
            // deserialization.
            NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public override string ToString()
        {
            string nestedText;
            string innerText;
            // Missing parts become empty strings.
            if ((this.InnerException != null))
            {
                innerText = this.InnerException.ToString();
            }
            else
            {
                innerText = String.Empty;
            }
            if ((this.NestedException != null))
            {
                nestedText = this.NestedException.ToString();
            }
            else
            {
                nestedText = String.Empty;
            }
            return string.Format(formatString, this.GetType(), this.Message, innerText, nestedText);
        }

        [SecurityCritical()]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The base data is written first, then the nested exception is added with its declared
            // type.
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
        }
    }
}
