namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// Called when a twin's timer fires.
    /// </summary>
    /// <param name="timerName">The name of the timer.</param>
    /// <param name="instance">The twin instance that owns the timer.</param>
    /// <param name="context">The processing context of the call.</param>
    /// <returns>Whether the instance state is to be stored.</returns>
    public delegate ProcessingResult TimerHandler(string timerName, DigitalTwinBase instance, ProcessingContext context);
}
