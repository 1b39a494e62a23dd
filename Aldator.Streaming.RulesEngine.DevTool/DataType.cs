namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Tells tree view nodes apart; the values ending in Root or RootNode group the nodes of one
    /// kind beneath them.
    /// </summary>
    public enum DataType
    {
        InstanceProperty,
        MessageProperty,
        IncomingProperty,
        Rule,
        /// <summary>
        /// Several node types in the treeview around the category of a concept, such as the properties of a message.
        /// </summary>
        TitleNode,
        InstancePropertyRootNode,
        IncomingPropertyRootNode,
        IncomingMessageRootNode,
        TimerRootNode,
        TimerNode,
        SimulationRootNode,
        EventListDefinitionRootNode,
        EventListDefinition,
        DataCollection,
        DataCollectionRootNode,
        AlertProvider,
        AlertProviderRootNode,
        Instance,
        InstancesRoot,
        RulesRoot,
        SendMessages,
        ModelName,
        ModelRoot,
        PersistenceRoot
    }
}
