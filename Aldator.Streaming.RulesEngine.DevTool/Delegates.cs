namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Delegate to update progress in the UI when user has been awaiting an operation
    /// notification of which is being received from another thread.
    /// </summary>
    public delegate void ProgressUpdate();
}
