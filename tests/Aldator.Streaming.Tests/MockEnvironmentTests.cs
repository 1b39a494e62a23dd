/*
 * Runs a counter twin and its message processor inside the in-process mock environment and checks
 * message handling, timers and alerts end to end, plus a round trip of log messages through their
 * batch serializer. Each test builds an environment for one model name with BuildAsync, sends JSON
 * through the static MockEndpoint, reads the twin back with GetInstances and then shuts the
 * environment down. Timer ticks and alert posts arrive asynchronously, so those tests poll with
 * WaitFor instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using AldaTor.Streaming.DigitalTwin.Mock;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// The in-process mock hosting environment run with a twin and a processor handed in by the test,
    /// and the log message batch format. Each test uses its own model and provider names, since the
    /// mock keeps its grids, providers and logs in static collections.
    /// </summary>
    public class MockEnvironmentTests
    {
        #region Twin, message and processor handed to the mock

        /// <summary>A small counter twin.</summary>
        public class CounterTwin : DigitalTwinBase
        {
            /// <summary>Sum of the values received.</summary>
            public double Total { get; set; }

            /// <summary>Number of timer ticks handled.</summary>
            public int Ticks { get; set; }

            /// <summary>Result of the last context call the processor made.</summary>
            public string LastResult { get; set; }
        }

        /// <summary>A message for the counter twin.</summary>
        public class CounterMessage
        {
            /// <summary>add, start, stop or alert.</summary>
            public string Command { get; set; }

            /// <summary>The value to add.</summary>
            public double Value { get; set; }

            /// <summary>The alert provider name.</summary>
            public string Provider { get; set; }
        }

        /// <summary>Applies the counter messages through the processing context.</summary>
        public class CounterProcessor : MessageProcessor<CounterTwin, CounterMessage>
        {
            /// <inheritdoc/>
            public override ProcessingResult ProcessMessages(ProcessingContext context, CounterTwin digitalTwin, IEnumerable<CounterMessage> newMessages)
            {
                // Messages are applied in the order given, so LastResult holds the result of the
                // last context call in the batch.
                foreach (CounterMessage message in newMessages)
                {
                    // An unknown command changes nothing, but the batch still returns DoUpdate.
                    switch (message.Command)
                    {
                        case "add":
                            digitalTwin.Total += message.Value;
                            break;
                        case "start":
                            // Starts a recurring timer named tick that runs OnTick every 20 ms.
                            // The enum result is stored by name, so tests compare it with
                            // nameof(TimerActionResult.Success).
                            digitalTwin.LastResult = context.StartTimer("tick", TimeSpan.FromMilliseconds(20), TimerType.Recurring, OnTick).ToString();
                            break;
                        case "stop":
                            // Stops the timer by the same name it was started with.
                            digitalTwin.LastResult = context.StopTimer("tick").ToString();
                            break;
                        case "alert":
                            // The message includes Total, so the alert test can find the value
                            // sent before the alert.
                            AlertMessage alert = new AlertMessage() { Title = "Pump hot", Message = $"Total is {digitalTwin.Total}", Severity = "CRITICAL" };
                            digitalTwin.LastResult = context.SendAlert(message.Provider, alert).ToString();
                            break;
                    }
                }
                return ProcessingResult.DoUpdate;
            }

            /// <summary>
            /// Timer handler: the instance arrives as DigitalTwinBase and is cast back to
            /// CounterTwin, and each call adds one to Ticks.
            /// </summary>
            private static ProcessingResult OnTick(string timerName, DigitalTwinBase instance, ProcessingContext context)
            {
                ((CounterTwin)instance).Ticks++;
                return ProcessingResult.DoUpdate;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Registers the twin, processor and message types under the model name, plus the alert
        /// provider for that model when one is given, then builds the environment.
        /// </summary>
        private static async Task<MockEnvironment> BuildAsync(string model, AlertProviderDefinition provider = null)
        {
            MockEnvironmentBuilder builder = new MockEnvironmentBuilder().AddDigitalTwin<CounterTwin, CounterProcessor, CounterMessage>(model);
            if (provider != null)
            {
                builder.AddAlertProvider(model, provider);
            }
            return await builder.BuildAsync();
        }

        private static SendingResult Send(string model, string id, CounterMessage message)
        {
            // The endpoint takes a string payload, so the message is serialized to JSON first; the
            // sending result is returned for tests that assert it.
            return MockEndpoint.Send(model, id, JsonConvert.SerializeObject(message));
        }

        private static CounterTwin Instance(MockEnvironment env, string model, string id)
        {
            return (CounterTwin)env.GetInstances(model)[id];
        }

        /// <summary>
        /// Polls every 10 ms for up to five seconds and returns false on timeout, leaving the
        /// assertion to the caller.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        #endregion

        [Fact]
        public async Task MessageSentToInstance_UpdatesItsState()
        {
            const string model = "MockTests_Message";
            MockEnvironment env = await BuildAsync(model);

            // 2.5 plus 4 must give 6.5, so both messages reach the same instance and its state
            // carries over between messages.
            Assert.Equal(SendingResult.Success, Send(model, "pump-1", new CounterMessage() { Command = "add", Value = 2.5 }));
            Assert.Equal(SendingResult.Success, Send(model, "pump-1", new CounterMessage() { Command = "add", Value = 4 }));

            CounterTwin twin = Instance(env, model, "pump-1");
            Assert.Equal(6.5, twin.Total);
            await env.ShutdownAsync();
        }

        [Fact]
        public void SendToUnknownModel_Throws()
        {
            // No environment was built for this model. Assert.Throws requires exactly Exception,
            // not a subclass of it.
            Assert.Throws<Exception>(() => MockEndpoint.Send("MockTests_NoSuchModel", "pump-1", "{}"));
        }

        [Fact]
        public async Task TimerStartedByProcessor_FiresAndItsHandlerUpdatesState()
        {
            const string model = "MockTests_Timer";
            MockEnvironment env = await BuildAsync(model);

            Send(model, "pump-1", new CounterMessage() { Command = "start" });
            // This assertion right after Send expects the message to have been processed by the
            // time Send returns.
            Assert.Equal(nameof(TimerActionResult.Success), Instance(env, model, "pump-1").LastResult);
            // At 20 ms per tick, two ticks need about 40 ms; the five-second deadline allows for a
            // slow machine.
            bool ticked = WaitFor(() => Instance(env, model, "pump-1").Ticks >= 2);

            // Stop is sent before any assertion, so the recurring timer is stopped even when
            // ticked is false.
            Send(model, "pump-1", new CounterMessage() { Command = "stop" });
            Assert.True(ticked);
            Assert.Equal(nameof(TimerActionResult.Success), Instance(env, model, "pump-1").LastResult);
            await env.ShutdownAsync();
        }

        [Fact]
        public async Task TimersOfTheSameName_AreKeptPerInstance()
        {
            const string model = "MockTests_TimerPerInstance";
            MockEnvironment env = await BuildAsync(model);

            // Both instances start a timer with the same name and then both stop it. Every call
            // must succeed, so the name is scoped to its instance and not to the model.
            foreach (string command in new[] { "start", "stop" })
            {
                foreach (string id in new[] { "pump-1", "pump-2" })
                {
                    Send(model, id, new CounterMessage() { Command = command });
                    Assert.Equal(nameof(TimerActionResult.Success), Instance(env, model, id).LastResult);
                }
            }
            await env.ShutdownAsync();
        }

        [Fact]
        public async Task AlertThroughRegisteredProvider_IsPostedToItsUrl()
        {
            const string model = "MockTests_Alert";
            // The provider's Url points at the listener, and Received holds the bodies posted to
            // it.
            using (AlertListener listener = new AlertListener())
            {
                AlertProviderDefinition provider = new AlertProviderDefinition() { AlertProviderType = "Slack", Name = "MockTests_Slack", Url = listener.Url };
                MockEnvironment env = await BuildAsync(model, provider);

                // Total becomes 90 before the alert, so the alert text must contain Total is 90.
                Send(model, "pump-1", new CounterMessage() { Command = "add", Value = 90 });
                Send(model, "pump-1", new CounterMessage() { Command = "alert", Provider = "MockTests_Slack" });

                Assert.Equal(nameof(SendingResult.Success), Instance(env, model, "pump-1").LastResult);
                // The post is delivered asynchronously, so the test waits for it.
                Assert.True(WaitFor(() => listener.Received.Count > 0));
                // The posted body is JSON, and its text field is expected to contain the title,
                // the message and the severity.
                string text = (string)JObject.Parse(listener.Received.First())["text"];
                Assert.Contains("Pump hot", text);
                Assert.Contains("Total is 90", text);
                Assert.Contains("CRITICAL", text);
                await env.ShutdownAsync();
            }
        }

        [Fact]
        public void LogMessageBatch_RoundTrips()
        {
            // Three severities, one timestamp with milliseconds, and one text with non-ASCII
            // characters.
            List<LogMessage> written = new List<LogMessage>()
            {
                new LogMessage() { Severity = LogSeverity.Info, Timestamp = new DateTime(2024, 5, 6, 7, 8, 9, 750, DateTimeKind.Utc), Text = "started" },
                new LogMessage() { Severity = LogSeverity.Warn, Timestamp = new DateTime(2024, 5, 6, 7, 8, 10, DateTimeKind.Utc), Text = "Temperatur über 80 °C" },
                new LogMessage() { Severity = LogSeverity.Fatal, Timestamp = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), Text = "stopped" }
            };
            // Serialize appends each message to the same stream, and DeserializeMessages reads the
            // whole buffer back, so one batch holds all three.
            MemoryStream stream = new MemoryStream();
            foreach (LogMessage message in written)
            {
                LogMessageHelper.Serialize(stream, message);
            }

            List<LogMessage> read = LogMessageHelper.DeserializeMessages(stream.ToArray()).ToList();

            Assert.Equal(written.Count, read.Count);
            for (int i = 0; i < written.Count; i++)
            {
                Assert.Equal(written[i].Severity, read[i].Severity);
                // The expected time is cut to whole seconds: the first message's 750 ms is
                // 7,500,000 ticks, which are subtracted. The read value is converted to UTC before
                // comparing.
                Assert.Equal(written[i].Timestamp.AddTicks(-(written[i].Timestamp.Ticks % TimeSpan.TicksPerSecond)), read[i].Timestamp.ToUniversalTime());
                Assert.Equal(written[i].Text, read[i].Text);
            }
        }
    }
}
