using System.Windows;

namespace Aldator.Streaming.RulesEngine.RulesEngineModelEditor
{
    /// <summary>
    /// Application subclass with no members; all behaviour comes from the WPF Application base
    /// class.
    /// </summary>
    public class App : Application
    {
    }
}
