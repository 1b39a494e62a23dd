using System.Collections.Concurrent;
using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.Common
{
    /// <summary>
    /// Process-wide settings of the rules engine host: where it runs, how to reach the grid that
    /// holds the model definitions, and the model definitions loaded so far.
    /// </summary>
    public static class RulesEngineEnvironmentStatics
    {
        private static readonly ConcurrentDictionary<string, RulesEngineModel> _modelDefinitions = new ConcurrentDictionary<string, RulesEngineModel>();
        private static RulesEngineModel _rulesEngineModelDefinition;

        /// <summary>
        /// The environment hosting the rules engine; it decides where model definitions and
        /// machine learning models are read from.
        /// </summary>
        public static RulesEngineHostEnvironment HostEnvironment { get; set; }

        /// <summary>
        /// Connection string of the grid holding the model definitions.
        /// </summary>
        public static string ConnectionStringToCache { get; set; }

        /// <summary>
        /// Name of the model read from the grid.
        /// </summary>
        public static string ModelName { get; set; }

        /// <summary>
        /// The model definition loaded last. Every definition set here is also kept by its model
        /// name, so twins of several loaded models each find their own.
        /// </summary>
        public static RulesEngineModel RulesEngineModelDefinition
        {
            get
            {
                return _rulesEngineModelDefinition;
            }
            set
            {
                _rulesEngineModelDefinition = value;
                if (value?.ModelName != null)
                {
                    _modelDefinitions[value.ModelName] = value;
                }
            }
        }

        /// <summary>
        /// Names of the data collections that have a trained anomaly detection model.
        /// </summary>
        public static List<string> DataCollectionAnomalyDetectionModelNames { get; } = new List<string>();

        /// <summary>
        /// Returns the loaded definition of the named model, or null when none was loaded.
        /// </summary>
        internal static RulesEngineModel GetModelDefinition(string modelName)
        {
            return modelName != null && _modelDefinitions.TryGetValue(modelName, out var model) ? model : null;
        }
    }
}
