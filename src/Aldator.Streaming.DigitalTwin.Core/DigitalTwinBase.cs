namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// Base class of every digital twin instance.
    /// </summary>
    public abstract class DigitalTwinBase
    {
        /// <summary>
        /// The identifier of the twin instance.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name of the twin's model.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Called by the hosting environment when it creates the instance.
        /// </summary>
        /// <param name="id">The identifier of the twin instance.</param>
        /// <param name="model">The name of the twin's model.</param>
        public void InitInternal(string id, string model)
        {
            Init(id, model);
        }

        /// <summary>
        /// Initializes the instance's identity; derived twins extend it.
        /// </summary>
        /// <param name="id">The identifier of the twin instance.</param>
        /// <param name="model">The name of the twin's model.</param>
        public virtual void Init(string id, string model)
        {
            Id = id;
            Model = model;
        }
    }
}
