using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Serialization settings shared by the twin components.
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// The folder where model definition files and ML model files are kept: the folder that
        /// the ML experiments export their models to.
        /// </summary>
        public static string DefaultRepositoryForDefinitionFiles { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"AldaTor_Software\RuleBasedModels");

        /// <summary>
        /// Writes a grid value as UTF-8 JSON text: a string is written as it is, anything else as its JSON.
        /// </summary>
        /// <param name="o">The value.</param>
        /// <param name="s">The stream to write.</param>
        public static void AldaTorClientSerializer(object o, Stream s)
        {
            string json = o as string ?? JsonConvert.SerializeObject(o);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
