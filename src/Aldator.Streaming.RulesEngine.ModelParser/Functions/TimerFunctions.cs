/*
 * Implements the START_TIMER and STOP_TIMER actions of the rules language. Each method checks that
 * it received exactly one argument and returns that argument, the timer name, as a string. The
 * attributes tag each method with its DslAction; the method bodies themselves start or stop
 * nothing.
 */
using System;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// Defines functions operating on timers.
    /// </summary>
    class TimerFunctions
    {
        /// <summary>
        /// The argument count both timer functions expect: the timer name alone.
        /// </summary>
        private const int _numberOfDTVariables = 1;

        [Name("START_TIMER")]
        [ReturnType(ResolutionType.Action)]
        [Parameter("timerName", ResolutionType.String, "The name of the timer to start.")]
        [Category(FunctionCategory.Timers)]
        [Action(DslAction.StartTimer)]
        [Example("START_TIMER(\"MyTimer\")", "If a timer named 'MyTimer' exists, it starts its execution now (and every interval if recurring).")]
        [Description("Starts a timer defined in the model. If the timer is defined to be recurring at a given interval, the rules defined in the timer will execute at every interval. If it is set as a One-Time timer, it will be executed once after the provided interval.")]
        [Remarks("If a timer is already started when START_TIMER is called, nothing happens.")]
        [Remarks("If a timer is set to auto-start, there is no need to explicitly call START_TIMER, as the timer will be started when the instance is created.")]
        [Remarks("Note that in the Development Tool, timers are not active and are tested indivually in the Test tab.")]
        public static object StartTimer(params object[] parameters)
        {
            int expectedParameterCount = _numberOfDTVariables;
            if (parameters.Length != expectedParameterCount)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameter", expectedParameterCount));
            }
            // ToString is called directly on the argument, so the argument must be non-null. A
            // number passed as the name becomes its text, so 5 gives "5".
            return parameters[0].ToString();
        }

        [Name("STOP_TIMER")]
        [ReturnType(ResolutionType.Action)]
        [Parameter("timerName", ResolutionType.String, "The name of the timer to stop.")]
        [Category(FunctionCategory.Timers)]
        [Action(DslAction.StopTimer)]
        [Example("STOP_TIMER(\"MyTimer\")", "If a timer named 'MyTimer' exists, it stops its execution now. If the timer had not been started, nothing happens.")]
        [Description("Stops a timer defined in the model. It will be stopped immediately.")]
        [Remarks("Note that in the Development Tool, timers are not active and are tested indivually in the Test tab.")]
        public static object StopTimer(params object[] parameters)
        {
            int expectedParameterCount = _numberOfDTVariables;
            if (parameters.Length != expectedParameterCount)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameter", expectedParameterCount));
            }
            // Same body as START_TIMER: only the name is returned, and the two methods differ only
            // in their attributes.
            return parameters[0].ToString();
        }
    }
}
