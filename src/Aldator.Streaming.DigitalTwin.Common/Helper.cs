using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    ///  Provides Helper methods for the TwinCli Operations.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Create a DigitalTwin IG registered on the Grid environment.
        /// </summary>
        /// <param name="digitalTwinModelName">The name of the DigitalTwin model</param>
        /// <returns>The name of the registered IG</returns>
        public static string CreateDigitalTwinIGName(string digitalTwinModelName)
        {
            // Model "Pump" gives "__Pump_IG". Other code that looks up the group by name must
            // build the same string.
            return $"__{digitalTwinModelName}_IG";
        }

        /// <summary>
        /// Create a connector IG registered on the Grid Environment.
        /// </summary>
        /// <param name="connectorId">The connector Id</param>
        /// <param name="connectorType">The connector type.</param>
        /// <returns>The name of the registered IG</returns>
        public static string CreateConnectorIGName(string connectorId, string connectorType)
        {
            // Id "a1" and type "Kafka" give "__a1_KafkaConnector_IG". The state key below is the
            // same string without the "_IG" suffix.
            return $"__{connectorId}_{connectorType}Connector_IG";
        }

        /// <summary>
        /// Create a Connector named Object.
        /// </summary>
        /// <param name="connectorId">The connector id.</param>
        /// <param name="connectorType">The connector type.</param>
        /// <returns>The registered named Object that is a User Data Object within the Grid Environment.</returns>
        public static string CreateConnectorStateObjectKey(string connectorId, string connectorType)
        {
            return $"__{connectorId}_{connectorType}Connector";
        }

        /// <summary>
        /// The method to generate the message REST Service digital twin object key. 
        /// </summary>
        /// <param name="modelName">The model name.</param>
        /// <param name="instanceId">The instance id.</param>
        /// <returns>The string representation of the message REST Service digital twin object key</returns>
        public static string CreateMsgRESTServiceTwinInstanceKey(string modelName, string instanceId)
        {
            // Model "Pump" and id "7" give "Pump__7". The double underscore separates the two
            // parts, so a model name that contains "__" makes the key ambiguous.
            return modelName + "__" + instanceId;
        }

        /// <summary>
        /// Invokes the command related to a registered use case in the TwinCLI gateway
        /// </summary>
        /// <param name="pathToCmdParserTool">The path to the command parser tool.</param>
        /// <param name="cmdLineParameters">The command line parameters.</param>
        /// <returns>The result of the command invocation</returns>
        public static async Task<ResultObject?> InvokeAction(string pathToCmdParserTool, string cmdLineParameters)
        {
            // Returns an error result instead of throwing, so callers always receive a
            // ResultObject when the path is missing.
            if (string.IsNullOrEmpty(pathToCmdParserTool))
            {
                return ResultObject.CreateErrorResult("The path to the command parser tool is not defined");
            }

            ResultObject? result = null;

            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo(pathToCmdParserTool);
                Process cmdActor = new Process();
                processStartInfo.CreateNoWindow = true;
                processStartInfo.Arguments = cmdLineParameters;
                cmdActor.StartInfo = processStartInfo;
                // Output redirection needs UseShellExecute false. These settings are applied to
                // the start info before Start is called.
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                StringBuilder stdError = new StringBuilder();
                cmdActor.Start();
                MemoryStream stdOutStream = new MemoryStream();
                // Standard output and standard error are read at the same time. Each read
                // completes only when the tool closes that stream.
                Task stdOutTask = ReadStream(cmdActor.StandardOutput.BaseStream, stdOutStream);
                MemoryStream errStream = new MemoryStream();
                Task errTask = ReadStream(cmdActor.StandardError.BaseStream, errStream);
                await Task.WhenAll(stdOutTask, errTask);
                // Waits at most 30 seconds, in milliseconds, after both streams have been drained.
                cmdActor.WaitForExit(30000);

                // A result is built only after the process has exited. Otherwise the process is
                // killed and a timeout error is returned.
                if (cmdActor.HasExited)
                {
                    stdOutStream.Position = 0;
                    errStream.Position = 0;
                    stdError.Append(new StreamReader(errStream).ReadToEnd());
                    string output = new StreamReader(stdOutStream).ReadToEnd();
                    int exitCode = cmdActor.ExitCode;

                    // Success requires both a zero exit code and nothing on stderr. Any stderr
                    // text makes the call fail even when the exit code is 0.
                    if (exitCode == 0 && stdError.Length == 0)
                    {
                        result = ResultObject.CreateHappyResult(output, cmdActor.ExitCode);
                    }
                    else
                    {
                        // On failure the message carries the stderr text, not stdout, together
                        // with the real exit code.
                        result = ResultObject.CreateErrorResult(stdError.ToString(), cmdActor.ExitCode);
                    }
                }
                else
                {
                    cmdActor.Kill();
                    result = ResultObject.CreateErrorResult($"The operation running by process {cmdActor.ProcessName} has timed out.");
                }
            }
            catch (Exception exception)
            {
                // Any exception from starting or reading the process becomes an error result, so
                // this method does not throw to its caller.
                result = ResultObject.CreateErrorResult(Toolbox.GetNestedExceptionList(exception));
            }

            return result;
        }

        /// <summary>
        /// The Build Model Property Info
        /// </summary>
        /// <param name="digitalTwinModel">The Digital Twin Model.</param>
        /// <param name="modelType">The Model Type</param>
        /// <param name="includeAllProperties">Include all the properties.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static Dictionary<string, string> BuildModelPropertyInfo(string digitalTwinModel, Type modelType, bool includeAllProperties = false)
        {
            if (modelType == null)
            {
                throw new InvalidOperationException($"Missing type info for {digitalTwinModel}.");
            }
            Dictionary<string, string> modelPropertyInfo = new Dictionary<string, string>();
            // Only public instance fields and properties are listed, including inherited ones.
            // Methods and events are skipped further down.
            foreach (MemberInfo memberInfo in modelType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy))
            {
                Type? memberTypeInfo = null;
                if (memberInfo.MemberType == MemberTypes.Field)
                {
                    FieldInfo fieldInfo = (FieldInfo)memberInfo;
                    memberTypeInfo = fieldInfo.FieldType;
                }
                else if (memberInfo.MemberType == MemberTypes.Property)
                {
                    PropertyInfo propertyInfo = (PropertyInfo)memberInfo;
                    // Indexers are skipped because they have no single value per name.
                    if (propertyInfo.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    memberTypeInfo = propertyInfo.PropertyType;
                }
                else
                {
                    continue; // Skip anything else on the DigitalTwin object.
                }

                // Switch on the member type to represent it in a way that we can type check it client side.
                if (memberTypeInfo == typeof(string))
                {
                    // Dictionary.Add throws on a duplicate key. A member hidden with "new" in a
                    // derived type can appear twice under the same name.
                    modelPropertyInfo.Add(memberInfo.Name, "string");
                }
                else if ((memberTypeInfo == typeof(byte)) || (memberTypeInfo == typeof(sbyte))
                  || (memberTypeInfo == typeof(short)) || (memberTypeInfo == typeof(ushort))
                  || (memberTypeInfo == typeof(int)) || (memberTypeInfo == typeof(uint))
                  || (memberTypeInfo == typeof(long)) || (memberTypeInfo == typeof(ulong))
                  || (memberTypeInfo == typeof(float)) || (memberTypeInfo == typeof(double))
                  || (memberTypeInfo == typeof(decimal)))
                {
                    modelPropertyInfo.Add(memberInfo.Name, "number");
                }
                else if (memberTypeInfo == typeof(bool))
                {
                    modelPropertyInfo.Add(memberInfo.Name, "boolean");
                }
                else if (memberTypeInfo.IsEnum)
                {
                    // Enums are reported as numbers, which matches their underlying integer
                    // values.
                    modelPropertyInfo.Add(memberInfo.Name, "number");
                }
                else if (includeAllProperties)
                {
                    // With includeAllProperties, every other type is described as "string" for the
                    // client.
                    modelPropertyInfo.Add(memberInfo.Name, "string");
                }
            }

            return modelPropertyInfo;
        }

        /// <summary>
        /// The Build Mode Property Info For Csv
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin mode</param>
        /// <param name="modelType">The model type</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static Dictionary<string, string> BuildModelPropertyInfoForCsv(string digitalTwinModel, Type modelType)
        {
            if (modelType == null)
            {
                throw new InvalidOperationException($"Missing type info for {digitalTwinModel}.");
            }
            Dictionary<string, string> modelPropertyInfo = new Dictionary<string, string>();
            // Uses the same member selection as BuildModelPropertyInfo, but splits numbers into
            // "integer" and "double" for CSV columns.
            foreach (MemberInfo memberInfo in modelType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy))
            {
                Type? memberTypeInfo = null;
                if (memberInfo.MemberType == MemberTypes.Field)
                {
                    FieldInfo fieldInfo = (FieldInfo)memberInfo;
                    memberTypeInfo = fieldInfo.FieldType;
                }
                else if (memberInfo.MemberType == MemberTypes.Property)
                {
                    PropertyInfo propertyInfo = (PropertyInfo)memberInfo;
                    if (propertyInfo.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    memberTypeInfo = propertyInfo.PropertyType;
                }
                else
                {
                    continue;
                }

                if (memberTypeInfo == typeof(string))
                {
                    modelPropertyInfo.Add(memberInfo.Name, "string");
                }
                else if ((memberTypeInfo == typeof(byte)) || (memberTypeInfo == typeof(sbyte))
                  || (memberTypeInfo == typeof(short)) || (memberTypeInfo == typeof(ushort))
                  || (memberTypeInfo == typeof(int)) || (memberTypeInfo == typeof(uint))
                  || (memberTypeInfo == typeof(long)) || (memberTypeInfo == typeof(ulong)))
                {
                    modelPropertyInfo.Add(memberInfo.Name, "integer");
                }
                else if ((memberTypeInfo == typeof(float)) || (memberTypeInfo == typeof(double))
                  || (memberTypeInfo == typeof(decimal)))
                {
                    modelPropertyInfo.Add(memberInfo.Name, "double");
                }
                else if (memberTypeInfo == typeof(bool))
                {
                    modelPropertyInfo.Add(memberInfo.Name, "boolean");
                }
                else if (memberTypeInfo.IsEnum)
                {
                    modelPropertyInfo.Add(memberInfo.Name, "integer");
                }
                else
                {
                    // Unlike the client listing, no member is ever dropped here. Types with no
                    // mapping are marked "unsupported".
                    modelPropertyInfo.Add(memberInfo.Name, "unsupported");
                }
            }

            return modelPropertyInfo;
        }

        /// <summary>
        /// The Read Stream Method
        /// </summary>
        /// <param name="src">The source stream</param>
        /// <param name="dst">The destination stream</param>
        /// <returns></returns>
        private static async Task ReadStream(Stream src, Stream dst)
        {
            // 0x4000_0000 is 1 GiB, the upper limit for the enlarged read buffer.
            const int MaxStreamSize = 0x4000_0000;
            // 0x2800 is 10240 bytes, the starting buffer size.
            const int InitialBufferSize = 0x2800;

            var currentBufferSize = InitialBufferSize;
            var buffer = new byte[currentBufferSize];

            while (true)
            {
                try
                {
                    // A return of 0 means end of stream. A partial read is copied and the loop
                    // reads again.
                    int numRead = await src.ReadAsync(buffer, 0, buffer.Length);
                    if (numRead == 0)
                        break; // done reading input stream,

                    dst.Write(buffer, 0, numRead);
                }
                catch (ArgumentException)
                {
                    // On ArgumentException the buffer grows tenfold: 10240, then 102400, and so
                    // on, until it would pass 1 GiB.
                    currentBufferSize *= 10;
                    if (currentBufferSize <= MaxStreamSize)
                    {
                        buffer = new byte[currentBufferSize];
                        continue; // try reading again with the larger buffer
                    }
                    else
                    {
                        Console.WriteLine("Unable to read data from the source stream.");
                        break;
                    }
                }
                catch (Exception exception) // all other exceptions that might have occurred aborts copying the stream
                {
                    // Any other error ends the copy quietly. The destination keeps whatever was
                    // read before the error.
                    Console.WriteLine(exception.ToString());
                    break;
                }
            }
        }
    }
}
