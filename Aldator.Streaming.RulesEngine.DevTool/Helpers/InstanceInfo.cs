using System;
using System.Collections.Generic;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelRuntime;

namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{
    /// <summary>
    /// Holds one twin instance together with its processing context and simulation controller, and
    /// keeps a snapshot of property values so changes between steps can be reported.
    /// </summary>
    public class InstanceInfo
    {
        /// <summary>
        /// Keeps track of rule execution results for each rule the instance
        /// executed on a given message being processed by the rule specified by DebugRuleIndex.
        /// </summary>
        public Dictionary<string, RuleExecutionResult> RuleExecutionResults { get; set; } = new Dictionary<string, RuleExecutionResult>();

        private Dictionary<string, ModelPropertyObject> PreviousValues { get; set; } = new Dictionary<string, ModelPropertyObject>();
        private List<string> _updatedProperties = new List<string>();

        private RuleBasedTwinModel _instance;

        /// <summary>
        /// Instance object
        /// </summary>
        /// <param name="newInstance">new instance freshly instantiated</param>
        /// <param name="devTestEnvironment">dev test environment</param>
        /// <param name="dataSourceModelName">name of the model shown in the model selection window -- this might not be the name of the model embedded in the rule file</param>
        public InstanceInfo(RuleBasedTwinModel newInstance, DevTestEnvironment devTestEnvironment, string dataSourceModelName)
        {
            Instance = newInstance;
            ProcessingContext = new DevTestProcessingContext(newInstance.Model, dataSourceModelName, newInstance.Id, devTestEnvironment);
            SimulationController = new DevTestSimulationController(newInstance.Model, newInstance.Id, devTestEnvironment, ProcessingContext);
            // Gives the context a link back to the controller just created, so the two refer to
            // each other.
            if (ProcessingContext is DevTestProcessingContext ctx)
            {
                ctx.DevTestSimulationController = SimulationController;
            }
            // -1 means no rule is being debugged.
            DebugRuleIndex = -1;
            ModelName = newInstance.Model;
            // The starting snapshot holds only Id and Model, so on the first update every other
            // instance property counts as changed.
            PreviousValues.Add("Id", ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, newInstance.Id));
            PreviousValues.Add("Model", ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, newInstance.Model));
        }

        public RuleBasedTwinModel Instance
        {
            get => _instance;
            set => _instance = value;
        }

        public string ModelName { get; set; }
        public ProcessingContext ProcessingContext { get; set; }
        public ISimulationController SimulationController { get; set; }

        /// <summary>
        /// If debugging in debug mode, and the instance is executing a rule, then DebugRuleIndex identifies
        /// which rule, so we can execute a subset of rules.
        /// </summary>
        public int DebugRuleIndex { get; set; }

        /// <summary>
        /// Updates the property information.
        /// </summary>
        public void UpdatePropertyInfo()
        {
            // The changes must be found before the snapshot is cleared, because GetDirtyProperties
            // compares against the old snapshot.
            _updatedProperties = GetDirtyProperties();
            PreviousValues.Clear();

            if (_instance != null)
            {
                foreach (var instanceProp in _instance.InstanceProperties)
                {
                    // A new property object is made for each value, so the snapshot holds its own
                    // objects rather than the instance's.
                    PreviousValues.Add(instanceProp.Key, ModelPropertyObject.CreateNewPropertyObject(instanceProp.Value.Type, instanceProp.Value.Value));
                }
            }
        }

        /// <summary>
        /// Gets the updated properties.
        /// </summary>
        public List<string> UpdatedProperties => _updatedProperties;

        /// <summary>
        /// Gets the dirty properties.
        /// </summary>
        /// <returns></returns>
        private List<string> GetDirtyProperties()
        {
            List<string> ret = new List<string>();

            // Reads Instance without a null check, unlike UpdatePropertyInfo, so calling it with
            // no instance throws.
            foreach (var instanceProp in Instance.InstanceProperties)
            {
                if (PreviousValues.ContainsKey(instanceProp.Key))
                {
                    // it's in as a key
                    if (!PreviousValues[instanceProp.Key].Equals(instanceProp.Value))
                    {
                        ret.Add(instanceProp.Key);
                    }
                }
                else
                {
                    // new property, call it updated
                    ret.Add(instanceProp.Key);
                }
            }
            return ret;
        }
    }
}
