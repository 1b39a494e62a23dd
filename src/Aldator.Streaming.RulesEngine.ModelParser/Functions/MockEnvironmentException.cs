/*
 * Defines an exception type with only a parameterless constructor and no message.
 */
using System;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    public class MockEnvironmentException : Exception
    {
        public MockEnvironmentException()
        {
        }
    }
}
