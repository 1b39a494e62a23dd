using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.ModelParser;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aldator.Streaming.Examples.RunModel
{
    /// <summary>
    /// Runs a rules model the way the dev tool's Test and Simulation tabs do: opens the model into a
    /// DevTestEnvironment, creates one instance and either sends it each message of a messages file
    /// through the message rules, or runs the model's simulation rules step by step through the
    /// SimulationManager. Alerts are not sent out: each alert provider of the model is pointed at a
    /// listener of this program on 127.0.0.1, which prints what arrives.
    /// </summary>
    public static class Program
    {
        private const string InstanceId = "twin-1";
        private static readonly ConcurrentQueue<string> _alerts = new ConcurrentQueue<string>();
        private static int _logMessagesShown;

        /// <summary>
        /// RunModel &lt;model.json&gt; &lt;messages.json&gt; | RunModel &lt;model.json&gt; --simulate [steps]
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            int simulateAt = Array.IndexOf(args, "--simulate");
            if (args.Length < 2 || (simulateAt < 0 && args.Length != 2) || simulateAt == 0)
            {
                Console.Error.WriteLine("usage: RunModel <model.json> <messages.json>");
                Console.Error.WriteLine("       RunModel <model.json> --simulate [steps]");
                return 2;
            }

            // Open the model as the dev tool does: deserialize, validate, add it to the environment.
            RulesEngineModel model = JsonConvert.DeserializeObject<RulesEngineModel>(File.ReadAllText(args[0]));
            List<ValidationError> errors = ExecutionHelper.ValidateModel(model);
            if (errors.Count > 0)
            {
                foreach (var error in errors)
                {
                    Console.Error.WriteLine($"Rule {error.RuleName}, position {error.Position}: {error.ErrorMessage}");
                }
                return 1;
            }

            var environment = new DevTestEnvironment();
            environment.AddModel(model);
            HttpListener listener = StartAlertListener(out string alertUrl);
            environment.AlertProviders = model.AlertProviders.ToDictionary(p => p.Name, p =>
            {
                var provider = new AlertProviderDefinition();
                provider.CopyFromOtherProvider(p);
                provider.Url = alertUrl;
                return provider;
            });
            Console.WriteLine($"Model {model.ModelName}: {model.MessageRules.Count} message rule(s), {model.SimulationRules.Count} simulation rule(s)");

            try
            {
                if (simulateAt > 0)
                {
                    int steps = simulateAt + 1 < args.Length ? int.Parse(args[simulateAt + 1]) : 5;
                    await RunSimulation(environment, model, steps);
                }
                else
                {
                    SendMessages(environment, model, args[1]);
                }
            }
            finally
            {
                listener.Stop();
            }
            return 0;
        }

        /// <summary>
        /// Sends each message of the file through the message rules of a test instance, one rule
        /// at a time as the dev tool's "Send message" does.
        /// </summary>
        private static void SendMessages(DevTestEnvironment environment, RulesEngineModel model, string messagesPath)
        {
            environment.Mode = DevTestMode.Test;
            InstanceInfo instanceInfo = environment.AddOrUpdateInstance(CreateInstance(model));
            RuleBasedTwinMessageProcessor processor = environment.MessageProcessors[model.ModelName];
            JArray messages = JArray.Parse(File.ReadAllText(messagesPath));

            for (int m = 0; m < messages.Count; m++)
            {
                var message = new RuleBasedTwinMessage(model, instanceInfo.ProcessingContext.GetCurrentTime(), true);
                foreach (JProperty property in ((JObject)messages[m]).Properties())
                {
                    if (!message.Properties.ContainsKey(property.Name))
                    {
                        throw new Exception($"Message {m + 1}: the model has no incoming property {property.Name}.");
                    }
                    message.Properties[property.Name] = ModelPropertyObject.CreateNewPropertyObject(message.Properties[property.Name].Type, property.Value.ToString());
                }

                Console.WriteLine();
                Console.WriteLine($"== Message {m + 1}: {messages[m].ToString(Formatting.None)}");
                for (int i = 0; i < model.MessageRules.Count; i++)
                {
                    var (done, nextRule, result) = processor.ExecuteNextMessageRule(instanceInfo.ProcessingContext, instanceInfo.Instance, message);
                    string details = result?.Messages.Count > 0 ? " - " + string.Join(" ", result.Messages) : string.Empty;
                    Console.WriteLine($"   rule {result?.RuleName}: {result?.Status}{details}");
                }
                instanceInfo.UpdatePropertyInfo();
                PrintInstance(environment, instanceInfo);
            }
        }

        /// <summary>
        /// Runs the model's simulation rules on one simulation instance, one time step after the
        /// other, until the steps are done or the simulation is over.
        /// </summary>
        private static async Task RunSimulation(DevTestEnvironment environment, RulesEngineModel model, int steps)
        {
            environment.Mode = DevTestMode.Simulation;
            InstanceInfo instanceInfo = environment.AddOrUpdateInstance(CreateInstance(model));
            SimulationManager simulation = environment.SimulationManager;
            simulation.TimeStepDurationInMilliseconds = 1000;
            simulation.DelayBetweenStepsInSeconds = 0;
            simulation.StartTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            simulation.EndTime = simulation.StartTime.AddMilliseconds((steps - 1) * (double)simulation.TimeStepDurationInMilliseconds);

            try
            {
                // The first step runs as the simulation starts.
                await simulation.StartSimulation(false);
                while (true)
                {
                    instanceInfo.UpdatePropertyInfo();
                    Console.WriteLine();
                    Console.WriteLine($"== Step at {simulation.CurrentSimulationTime:u}");
                    PrintInstance(environment, instanceInfo);
                    simulation.RunNextSimulationStep();
                }
            }
            catch (SimulationOverException e)
            {
                Console.WriteLine();
                Console.WriteLine($"Simulation over: {e.Message}");
            }
        }

        /// <summary>
        /// Creates the instance as the dev tool's create-instance dialog does.
        /// </summary>
        private static RuleBasedTwinModel CreateInstance(RulesEngineModel model)
        {
            var twin = new RuleBasedTwinModel { Model = model.ModelName, Id = InstanceId };
            twin.Init(InstanceId, model.ModelName);
            return twin;
        }

        /// <summary>
        /// Prints the instance's properties (changed ones marked with *), the alerts received
        /// since the last call and the log entries written since the last call.
        /// </summary>
        private static void PrintInstance(DevTestEnvironment environment, InstanceInfo instanceInfo)
        {
            Console.WriteLine($"   properties of {instanceInfo.Instance.Id}:");
            foreach (var property in instanceInfo.Instance.InstanceProperties)
            {
                string mark = instanceInfo.UpdatedProperties.Contains(property.Key) ? "*" : " ";
                Console.WriteLine($"    {mark} {property.Key} = {property.Value.Value}");
            }
            while (_alerts.TryDequeue(out string alert))
            {
                Console.WriteLine($"   alert: {alert}");
            }
            var log = environment.GetLogMessages().ToList();
            for (; _logMessagesShown < log.Count; _logMessagesShown++)
            {
                Console.WriteLine($"   log [{log[_logMessagesShown].Severity}]: {log[_logMessagesShown].Text}");
            }
        }

        /// <summary>
        /// Listens on a free port of 127.0.0.1 and queues the text of every alert posted to it.
        /// </summary>
        private static HttpListener StartAlertListener(out string url)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            url = $"http://127.0.0.1:{port}/alerts/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        JObject payload = JObject.Parse(reader.ReadToEnd());
                        _alerts.Enqueue((payload["text"] ?? payload).ToString().Replace("\n", " | "));
                    }
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
