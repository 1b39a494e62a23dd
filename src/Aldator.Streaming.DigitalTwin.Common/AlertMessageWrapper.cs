/*
 * Pairs an AlertMessage with the names of the model and the provider it belongs to.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.DigitalTwin.Common
{
	public class AlertMessageWrapper
	{
		public string ModelName { get; set; }
		public AlertMessage AlertMessage { get; set; }

		public string ProviderName { get; set; }
	}
}
