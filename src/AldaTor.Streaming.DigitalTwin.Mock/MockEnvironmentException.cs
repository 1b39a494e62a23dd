using System;


namespace AldaTor.Streaming.DigitalTwin.Mock
{
    /// <summary>
    /// MockEnvironmentException
    /// 
    /// Exceptions for AldaTor Mock Environment
    /// </summary>
    public class MockEnvironmentException : Exception
    {
        /// <summary>Define Mock Evironnment Exceptions </summary>
        public MockEnvironmentException() { }

        /// <summary>Constructor to define Evironnment Exception with a message</summary>
        public MockEnvironmentException(string message)
            : base(message) { }

        /// <summary>Constructor to define Evironnment Exception with a message and inner Exception</summary>
        public MockEnvironmentException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
