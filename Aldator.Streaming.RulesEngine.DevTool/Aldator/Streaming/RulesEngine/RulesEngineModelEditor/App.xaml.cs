using System.Windows;

namespace Aldator.Streaming.RulesEngine.RulesEngineModelEditor
{
    /// <summary>
    /// Application subclass with no members of its own: App.xaml starts MainWindow and holds the
    /// shared AldatorButtonStyle.
    /// </summary>
    public partial class App : Application
    {
    }
}
