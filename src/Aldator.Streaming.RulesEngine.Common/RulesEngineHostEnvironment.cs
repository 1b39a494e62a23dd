/*
 * Lists the three host environments the rules engine distinguishes.
 */
namespace Aldator.Streaming.RulesEngine.Common
{
    public enum RulesEngineHostEnvironment
    {
        NamedCacheInvocationGrid,
        AldatorClientInvocationGrid, 
        DevEnvironment
    }
}
