/*
 * Steps through every rule of one named timer for the instance behind CurrentDataContext, one rule
 * at a time. Each rule runs on a worker thread through the current model's message processor, and
 * the property grid, model tree and send-to-source message grid are refreshed after it. The
 * InstanceInfo carries the shared state: DebugRuleIndex marks progress through the rules and
 * RuleExecutionResults holds one result per rule name.
 */
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs each rule of the named timer for the current instance, one rule after another.
        /// </summary>
        /// <param name="timerName"></param>
        /// <param name="digitalTwin"></param>
        private async void ExecuteTimerRules(string timerName, RuleBasedTwinModel digitalTwin)
        {
            InstanceInfo instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.ModelName);
            if (instanceInfo == null)
            {
                throw new Exception($"Unable to find instance info for {CurrentDataContext.Id}");
            }

            // The index is set to -1 before any rule runs and to i + 1 after each rule, so after
            // the last of three rules it reads 3.
            instanceInfo.DebugRuleIndex = -1;
            // A missing model definition or an unknown timer name ends the method quietly, before
            // any earlier results are reset.
            RulesEngineTimer timer = digitalTwin.ModelDefinition?.Timers.FirstOrDefault(t => t.Name == timerName);
            if (timer == null)
            {
                return;
            }

            // Only the results for this timer's rule names are reset before the loop starts.
            ResetExecutionResults(instanceInfo.Instance.Id, timer.Rules.Select(r => r.Name).ToList());

            for (int i = 0; i < timer.Rules.Count; i++)
            {
                ModelRule currentRule = timer.Rules[i];
                // Marked as WaitingForResult before the await, so the views refreshed just below
                // show which rule is in progress.
                instanceInfo.RuleExecutionResults[currentRule.Name] = new RuleExecutionResult { Status = RuleExecutionStatus.WaitingForResult };
                SwitchViewToModelTreeContext(CurrentDataContext);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogStatus($"Running rule {currentRule.Name}...", true);
                    Mouse.OverrideCursor = Cursors.Wait;
                });

                RuleBasedTwinMessageProcessor processor = _devTestEnvironment.MessageProcessors[_devTestEnvironment.CurrentModel.ModelName];
                ProcessingContext debuggingContext = instanceInfo.ProcessingContext;
                RuleBasedTwinModel instance = instanceInfo.Instance;

                // Task.Run keeps the rule off the calling thread, and the await lets each rule
                // finish before the next starts. Because i is not incremented until after the
                // await, the lambda sees the current index, so only the first call passes true as
                // the last argument.
                var result = await Task.Run(() => processor.ExecuteNextTimerRule(timer.Name, instance, debuggingContext, i == 0));

                instanceInfo.UpdatePropertyInfo();
                // The third tuple item is the rule's outcome, and it replaces the WaitingForResult
                // entry set before the await.
                instanceInfo.RuleExecutionResults[currentRule.Name] = result.Item3;
                instanceInfo.DebugRuleIndex = i + 1;

                PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, _devTestEnvironment.CurrentModel.ModelName);
                SwitchViewToModelTreeContext(CurrentDataContext);
                PopulateGridWithSendToSourceMessages();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The wait cursor is cleared once per rule, after the views have been
                    // refreshed.
                    Mouse.OverrideCursor = null;
                });
            }
        }
    }
}
