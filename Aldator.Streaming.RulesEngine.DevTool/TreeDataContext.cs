using System;
using System.Collections.Generic;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Class to store context information about the tree
    /// of properties in the IncomingPropertiesDialog
    /// and the InstancePropertiesDialog.
    /// </summary>
    public class TreeDataContext
    {
        /// <summary>
        /// Tag used to identify the UIElement of a dummy item that contains a button
        /// to add new items to the tree.
        /// </summary>
        internal const string AddNewElementToTreeItem = "__AddNewItemToTree__";

        /// <summary>
        /// Reserved property name for message properties root node.
        /// </summary>
        internal const string MessagePropertiesNode = "__MessagePropertiesNode__";

        /// <summary>
        /// Reserved property name for the event list definition root node.
        /// </summary>
        internal const string EventListDefinitionNode = "__CollectionDefinitionNode__";

        /// <summary>
        /// Reserved property name for the alerts root node.
        /// </summary>
        internal const string AlertingNode = "__AlertingNode__";

        /// <summary>
        /// Reserved property name for the data collection root node.
        /// </summary>
        internal const string DataCollectionNode = "__AlertDataNode__";

        /// <summary>
        /// Reserved property name for the alert providers root node.
        /// </summary>
        internal const string AlertProviderNode = "__AlertProviderNode__";

        /// <summary>
        /// Reserved property name for the incoming properties root node.
        /// </summary>
        internal const string IncomingPropertiesNode = "__IncomingPropertiesNode__";

        /// <summary>
        /// Reserved property name for the instance properties root node.
        /// </summary>
        internal const string InstancePropertiesNode = "__InstancePropertiesNode__";

        /// <summary>
        /// Reserved property name for the send to source message properties root node.
        /// </summary>
        internal const string SendToSourcePropertiesNode = "__SendToSourcePropertiesNode__";

        /// <summary>
        /// Reserved property name for the send to twin message properties root node.
        /// </summary>
        internal const string SendToTwinPropertiesNode = "__SendToTwinPropertiesNode__";

        /// <summary>
        /// Reserved property name for the log message properties root node.
        /// </summary>
        internal const string LogMessagePropertiesNode = "__LogMessagePropertiesNode__";

        /// <summary>
        /// Reserved property name for the logic rules root node.
        /// </summary>
        internal const string RulesNode = "__RulesNode__";

        /// <summary>
        /// Reserved property name for the incoming messages root node.
        /// </summary>
        internal const string IncomingMessageRootNode = "__IncomingRootNode__";

        /// <summary>
        /// Reserved property name for the timers root node.
        /// </summary>
        internal const string TimersRootNode = "__TimersRootNode__";

        /// <summary>
        /// Reserved property name for the simulation root node.
        /// </summary>
        internal const string SimulationRootNode = "__SimulationRootNode__";

        /// <summary>
        /// Reserved property name for the instances node in the WorkspaceTreeView.
        /// </summary>
        internal const string InstancesNode = "__InstancesNode__";

        /// <summary>
        /// Tag used to identify the UIElement that contains a TreeView programmatically added to a TabItem header.
        /// </summary>
        internal const string DefaultView = "__DefaultView__";

        /// <summary>
        /// Reseved property name for the model node in the WorkspaceTreeView.
        /// </summary>
        internal const string ModelNode = "__ModelNode__";

        /// <summary>
        /// Reserved view name for the model name node in the WorkspaceTreeView.
        /// </summary>
        internal const string ModelNameNode = "__model.ModelNameNode__"; // this dunder's different because it has a prefix in the xaml.

        /// <summary>
        /// Default name for the DigitalTwin model.
        /// </summary>
        internal const string UnnamedModel = "Unnamed";

        /// <summary>
        /// Reseved property name for the Instance Id node of the instance node in the WorkspaceTreeView.
        /// </summary>
        internal const string InstanceId = "Instance ID";

        /// <summary>
        /// Reseved property name for the model node Persistence Configuration.
        /// </summary>
        internal const string PersistenceNode = "__PersistenceNode__";

        /// <summary>
        /// Gets or sets the root node type of the property added to the tree.
        /// </summary>
        public DataType Type
        {
            // Holds a root node kind such as IncomingPropertyRootNode, not the kind of the
            // property itself.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ID of the parent node of the property added to the tree.
        /// </summary>
        public string Id
        {
            // Id of the parent node, so a new property can be attached under the right branch.
            get;
            set;
        }

        /// <summary>
        /// Check if the data type is instance property root node or
        /// incoming property root node, in which case return true.
        /// </summary>
        /// <param name="dataType"></param>
        public static bool IsProperty(DataType dataType)
        {
            // Only the property kinds themselves match; the root node kinds such as
            // IncomingPropertyRootNode return false.
            return dataType == DataType.IncomingProperty ||
                   dataType == DataType.InstanceProperty;
        }

        /// <summary>
        /// Maps a property kind to the root node kind it lives under, e.g. IncomingProperty gives
        /// IncomingPropertyRootNode.
        /// </summary>
        public static DataType GetRootNodeTypeForDataType(DataType type)
        {
            switch (type)
            {
                case DataType.InstanceProperty: return DataType.InstancePropertyRootNode;
                case DataType.IncomingProperty: return DataType.IncomingPropertyRootNode;
                // Any other type, including a root node type, yields InstanceProperty rather than
                // a root node type, so callers should pass only the two property kinds.
                default: return DataType.InstanceProperty;
            }
        }

        /// <summary>
        /// The dictionary used for storing arbitrary metadata associated with
        /// data type.
        /// </summary>
        public Dictionary<String, object> Metadata { get; set; } = new Dictionary<string, object>();
    }
}
