using System;

namespace Aldator.Streaming.DigitalTwin.Core.Exceptions
{
    /// <summary>
    /// Base of the errors raised while handling digital twins.
    /// </summary>
    public class DigitalTwinHandlingException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public DigitalTwinHandlingException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A twin or its persistence is configured wrongly.
    /// </summary>
    public class DigitalTwinConfigurationException : DigitalTwinHandlingException
    {
        /// <summary>Creates the exception.</summary>
        public DigitalTwinConfigurationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A twin instance could not be created.
    /// </summary>
    public class DigitalTwinInstantiationException : DigitalTwinHandlingException
    {
        /// <summary>Creates the exception.</summary>
        public DigitalTwinInstantiationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A message object could not be created.
    /// </summary>
    public class MessageInstantiationException : DigitalTwinHandlingException
    {
        /// <summary>Creates the exception.</summary>
        public MessageInstantiationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A message processor could not be created.
    /// </summary>
    public class MessageProcessorInstantiationException : DigitalTwinHandlingException
    {
        /// <summary>Creates the exception.</summary>
        public MessageProcessorInstantiationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A persistence provider call failed.
    /// </summary>
    public class PersistenceProviderException : DigitalTwinHandlingException
    {
        /// <summary>Creates the exception.</summary>
        public PersistenceProviderException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
