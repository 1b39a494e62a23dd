/*
 * Turns a real-time digital twin model package, given as a JSON configuration file or a zip
 * archive, into an Azure Digital Twins model file that holds two DTDL interfaces: a top-level
 * interface with one component, and that component's own interface listing properties and
 * telemetry. ProduceADTModel finds the configuration and then gets its member lists in one of two
 * ways: from a rules-engine modelDefinition file through BuildRulesBasedModelPropertInfo, or by
 * reflection on the resolved model and message types. It passes them to ProduceADTModelImpl and
 * ProduceAldaTorRTDTModel. BuildProperties and the recursive BuildTypeSchema share a contents
 * list, a schemas list and a ref iteration counter. For zip input the configuration is rewritten
 * to turn on persistence and the archive is rebuilt, and failures come back as a (code, message,
 * detail) tuple rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Text.Json.Serialization;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// Has only static members and holds no state; the state shared between the builder methods
    /// travels through the contents and schemas lists and the iteration counter passed by ref.
    /// </summary>
    public class Generator
    {
        /// <summary>
        /// Returns (code, short message, detailed message), where code 0 with two empty strings
        /// means success. Each failure has its own negative code: -3 no input path, -4 and -5
        /// appsettings.json missing ModelType or MessageType, -6 no configuration in the zip, -7
        /// output exists and overwrite is false, -8 any exception. For zip input the
        /// pathToRtdtModelInputJsonFile parameter is reassigned to the configuration file found in
        /// the archive.
        /// </summary>
        public static (int,string,string) ProduceADTModel(string pathToRtdtModelInputJsonFile, string pathToRtdtModelInputZipFile, string ADTModelIdentifier, string ADTModelDisplayName, string pathToADTModelFile, bool overwrite, bool inlineScheme, bool addTestProperties = false)
        {
            (int,string,string) result = (0,string.Empty,string.Empty);
            // Stays Unspecified only when both paths are empty, and that case returns at the guard
            // below, so the switch always enters one of its two cases.
            var inputFileType = InputFileType.Unspecified;
            // Filled from appsettings.json or from the deserialized configuration; these names are
            // what the type lookups below resolve.
            var modelType = string.Empty;
            var eventType = string.Empty;

            // Set only from a DigitalTwinConfiguration, so it stays empty on the appsettings.json
            // path and the comma-separated type names are parsed instead.
            var assemblyName = string.Empty;
            string inputJsonRtdtModelString = string.Empty;
            // When this ends up non-empty, the rules-engine branch is taken and no reflection over
            // user types happens.
            var pathToRtdtModelInputRuleDefModelFile = string.Empty;
            // Set only for zip input; it is both the extraction target and the folder the archive
            // is rebuilt from.
            var modelWorkingDirectory = string.Empty;
            var workingDirectory = string.Empty;

            // True when the zip has no recognised configuration but does have appsettings.json;
            // the file is then read with JsonDocument and rewritten through an ExpandoObject, and
            // digitalTwinConfig stays null.
            bool isAppSettingFile = false;
            var idx = 0;
            try
            {
                // At least one parameter should be specified
                if (string.IsNullOrEmpty(pathToRtdtModelInputJsonFile) && string.IsNullOrEmpty(pathToRtdtModelInputZipFile))
                {
                    // Both messages are the same text here, unlike the exception path, where Item3
                    // carries the full exception text.
                    result.Item2 = $"You have to specify the path to the <modelname>.zip file (via the rtdt_input_zip_file_path command line parameter).";
                    result.Item3 = result.Item2;
                    result.Item1 = -3;
                    return result;
                }

                // Detect input type
                if (!string.IsNullOrEmpty(pathToRtdtModelInputZipFile))
                {
                    // The zip path wins when both paths are given; the JSON path argument is then
                    // overwritten by the file found inside the archive.
                    inputFileType = InputFileType.ModelZip;
                }
                else
                {
                    if (!string.IsNullOrEmpty(pathToRtdtModelInputJsonFile))
                    {
                        inputFileType = InputFileType.ModelJson;
                    }
                }

                // init based on input type
                switch (inputFileType)
                {
                    case InputFileType.ModelJson:
                        // The working directory is cut at the last backslash or forward slash, so
                        // the JSON path is expected with a directory part.
                        idx = pathToRtdtModelInputJsonFile.LastIndexOfAny(new[] { '\\', '/' });
                        // Everything before the last separator, e.g. "C:\m\pump.json" gives
                        // "C:\m"; sibling files in that folder are searched next.
                        workingDirectory = pathToRtdtModelInputJsonFile.Substring(0, idx);
                        inputJsonRtdtModelString = File.ReadAllText(pathToRtdtModelInputJsonFile);

                        // for real-time digital twin configuration files that contain rules-engine model.
                        DirectoryInfo workDir = new DirectoryInfo(workingDirectory);
                        // The extension test is a case-sensitive ".json", while the
                        // "modelDefinition" prefix ignores case.
                        var fileInfos = workDir.EnumerateFiles().Where(f => f.Extension == ".json" && f.Name.StartsWith("modelDefinition", StringComparison.OrdinalIgnoreCase));
                        // Exactly one match is needed: with none or several, the rules path stays
                        // empty and the reflection branch is used.
                        if (fileInfos != null && fileInfos.Count() == 1)
                        {
                            pathToRtdtModelInputRuleDefModelFile = fileInfos.FirstOrDefault().FullName;
                        }
                        break;
                    case InputFileType.ModelZip:
                        string rootDir = string.Empty;
                        string fileName = string.Empty;
                        idx = pathToRtdtModelInputZipFile.LastIndexOfAny(new[] { '\\', '/' });
                        // With a directory part, the name is taken between the last backslash or
                        // forward slash and the ".zip" extension. For example, "C:\m\pump.zip"
                        // gives idx 4 and length 13, so it reads 13-4-5 = 4 characters from index
                        // 5, which is "pump".
                        if (idx > 0)
                        {
                            rootDir = pathToRtdtModelInputZipFile.Substring(0, idx);
                            fileName = pathToRtdtModelInputZipFile.Substring(idx + 1, (pathToRtdtModelInputZipFile.Length - idx) - 5);
                        }
                        else
                        {
                            // A bare file name is extracted under the current directory, and its
                            // last four characters are removed, e.g. "pump.zip" gives "pump".
                            rootDir = Directory.GetCurrentDirectory();
                            fileName = pathToRtdtModelInputZipFile.Substring(0, pathToRtdtModelInputZipFile.Length - 4);
                        }
                        // For example "C:\m" and "pump" give "C:\m\pump", the folder the archive
                        // is unpacked into.
                        modelWorkingDirectory = Path.Combine(rootDir, fileName);

                        // ZipFile.ExtractToDirectory throws if a file it extracts already exists,
                        // so leftovers from an earlier run are removed first.
                        CleanModelWorkingDirectory(modelWorkingDirectory);
                        ZipFile.ExtractToDirectory(pathToRtdtModelInputZipFile,
                                                            modelWorkingDirectory);
                        workingDirectory = modelWorkingDirectory;
                        DirectoryInfo modelWorkDir = new DirectoryInfo(workingDirectory);
                        // Only files at the top of the extracted folder are considered; JSON files
                        // inside subfolders of the archive are never picked up.
                        IEnumerable<FileInfo> jsonFileInfos = modelWorkDir.EnumerateFiles().Where(f => f.Extension == ".json");
                        // A single JSON file other than appsettings.json is taken as the
                        // configuration whatever its name. In that case no modelDefinition file
                        // is looked for, because the loop below is skipped.
                        if (jsonFileInfos.Count() == 1 && jsonFileInfos.First().Name != "appsettings.json")
                        {
                            pathToRtdtModelInputJsonFile = jsonFileInfos.FirstOrDefault().FullName;
                        } 
                        else
                        {
                            // If both model.json and "<zipname>.json" are present, the one
                            // enumerated later overwrites the earlier choice; the same goes for
                            // several modelDefinition files.
                            foreach (var fi in jsonFileInfos)
                            {
                                if (fi.Name == "model.json")
                                {
                                    pathToRtdtModelInputJsonFile = fi.FullName;
                                }
                                else
                                {
                                    // Ordinal and case-sensitive, so for "pump.zip" only
                                    // "pump.json" matches, not "Pump.json".
                                    if (string.CompareOrdinal(fi.Name, fileName + ".json") == 0)
                                    {
                                        pathToRtdtModelInputJsonFile = fi.FullName;
                                    }
                                    else
                                    {
                                        if (fi.Name.StartsWith("modelDefinition", StringComparison.OrdinalIgnoreCase))
                                        {
                                            pathToRtdtModelInputRuleDefModelFile = fi.FullName;
                                        }
                                    }
                                }
                                
                            }
                            // appsettings.json is only a fallback, used when neither model.json
                            // nor "<zipname>.json" was found.
                            if (string.IsNullOrEmpty(pathToRtdtModelInputJsonFile))
                            {
                                // may be app setting file
                                var appSettingsFileInfos = modelWorkDir.EnumerateFiles().Where(f => f.Name == "appsettings.json");
                                if (appSettingsFileInfos.Count() == 1)
                                {
                                    pathToRtdtModelInputJsonFile = appSettingsFileInfos.FirstOrDefault().FullName;
                                    isAppSettingFile = true;

                                    // TryGetProperty matches names case-sensitively, so the keys
                                    // must be spelled exactly "ModelType" and "MessageType";
                                    // ToString on a string element yields its text.
                                    JsonDocument appSettingsJson = JsonDocument.Parse(File.ReadAllText(pathToRtdtModelInputJsonFile));
                                    if (appSettingsJson.RootElement.TryGetProperty("ModelType", out JsonElement modelTypeElement))
                                    {
                                        modelType = modelTypeElement.ToString();
                                    }
                                    if (appSettingsJson.RootElement.TryGetProperty("MessageType", out JsonElement messageTypeElement))
                                    {
                                        eventType = messageTypeElement.ToString();
                                    }

                                    // The -4 and -5 checks run only for appsettings.json; a
                                    // regular configuration file is not checked for these values
                                    // here.
                                    if (string.IsNullOrEmpty(modelType))
                                    {
                                        result.Item2 = $"The appsetting.json configuration file does not contain the ModelType attribute.";
                                        result.Item3 = result.Item2;
                                        result.Item1 = -4;
                                        return result;
                                    }
                                    if (string.IsNullOrEmpty(eventType))
                                    {
                                        result.Item2 = $"The appsetting.json configuration file does not contain the MessageType attribute.";
                                        result.Item3 = result.Item2;
                                        result.Item1 = -5;
                                        return result;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(pathToRtdtModelInputJsonFile))
                        {
                            inputJsonRtdtModelString = File.ReadAllText(pathToRtdtModelInputJsonFile);
                        }
                        else
                        {
                            // Reached when no configuration file of any accepted name was found at
                            // the top of the archive.
                            result.Item2 = $"The specified zip file does not contain the model.json file or {fileName}.json model's configuration file.";
                            result.Item3 = result.Item2;
                            result.Item1 = -6;
                            return result;
                        }
                        break;
                }

                Type requestedModelType = null;
                Type requestedEventType = null;
                PropertyInfo[] requestedModelTypeProperties = null;
                PropertyInfo[] requestedEventTypeProperties = null;

                RulesBasedModelPropertyInfo[] rbModelPropertyInfo = null;
                RulesBasedModelPropertyInfo[] rbModelTelemetryInfo = null;

                DigitalTwinConfiguration digitalTwinConfig = null;
                // On the appsettings.json path digitalTwinConfig stays null; the rewrite further
                // down then takes the ExpandoObject branch, the only one that does not touch it.
                if (!isAppSettingFile)
                {
                    digitalTwinConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<DigitalTwinConfiguration>(inputJsonRtdtModelString);
                    modelType = digitalTwinConfig.ModelType;
                    assemblyName = digitalTwinConfig.AssemblyName;
                    eventType = digitalTwinConfig.MessageType; 
                }

                // Check if rule-def.model.json has been provided
                if (!string.IsNullOrEmpty(pathToRtdtModelInputRuleDefModelFile))
                {
                    (RulesBasedModelPropertyInfo[] ModelProperties, RulesBasedModelPropertyInfo[] TelemetryProperties) rbModelProperties = BuildRulesBasedModelPropertInfo(pathToRtdtModelInputRuleDefModelFile);
                    // Instance properties become DTDL properties and incoming message properties
                    // become telemetry; the reflection arrays stay null in this branch.
                    rbModelPropertyInfo = rbModelProperties.ModelProperties;
                    rbModelTelemetryInfo = rbModelProperties.TelemetryProperties;
                    // A rules-engine model's twins are RuleBasedTwinModel instances; no user
                    // assembly is involved.
                    requestedModelType = typeof(RuleBasedTwinModel);
                }
                else
                {
                    if (!string.IsNullOrEmpty(assemblyName))
                    {
                        // With an assembly name, both the model type and the message type are
                        // looked up with it in the working directory.
                        requestedModelType = Toolbox.GetRequestedType(assemblyName, workingDirectory, modelType);
                        requestedEventType = Toolbox.GetRequestedType(assemblyName, workingDirectory, eventType);
                    }
                    else
                    {
                        string[] parsedString = null;
                        if (modelType.Contains(','))
                        {
                            parsedString = modelType.Split(',');
                            if (parsedString.Length >= 2)
                            {
                                requestedModelType = Toolbox.GetRequestedType(parsedString[0], workingDirectory, parsedString[1]);
                            }
                            else
                            {
                                requestedModelType = Toolbox.GetRequestedType(modelType, workingDirectory, modelType);
                            }
                        }
                        if (eventType.Contains(','))
                        {
                            parsedString = eventType.Split(',');
                            if (parsedString.Length >= 2)
                            {
                                requestedEventType = Toolbox.GetRequestedType(parsedString[0], workingDirectory, parsedString[1]);
                            }
                            else
                            {
                                requestedEventType = Toolbox.GetRequestedType(eventType, workingDirectory, eventType);
                            }
                        }
                    }
                    // Type.GetProperties returns the public properties; the model type's ones
                    // become DTDL properties and the message type's ones become telemetry.
                    requestedModelTypeProperties = requestedModelType.GetProperties();
                    requestedEventTypeProperties = requestedEventType.GetProperties();
                }
                
                // Besides building the top-level interface, this rejects an identifier without ';'
                // with an ArgumentException, caught below as -8, before ProduceAldaTorRTDTModel,
                // which has no such check, parses the same identifier.
                var ADTModel = ProduceADTModelImpl(ADTModelIdentifier, ADTModelDisplayName, addTestProperties);
                // The display name shows the short type name, e.g. "AldaTor RTDT component
                // (RuleBasedTwinModel)" for a rules-engine model.
                var ADTRtdtModel = ProduceAldaTorRTDTModel(ADTModelIdentifier,
                                                            $"AldaTor RTDT component ({requestedModelType.Name})",
                                                            requestedModelTypeProperties,
                                                            requestedEventTypeProperties,
                                                            rbModelPropertyInfo,
                                                            rbModelTelemetryInfo,
                                                            inlineScheme);

                // The file is a JSON array of the two interfaces, e.g.
                // "[{top-level},\r{component}]"; the component interface's id equals the schema of
                // the top-level one's aldator_rtdt component.
                var modelToWrite = $"[{ADTModel},\r{ADTRtdtModel}]";
                var fileExists = File.Exists(pathToADTModelFile);
                // Writes when the file is absent, or when it exists and overwrite is true;
                // otherwise nothing is written and -7 is returned.
                if (!fileExists || fileExists && overwrite != false)
                {
                    File.WriteAllText(pathToADTModelFile, modelToWrite);
                    // Create zip file based on updated rtdt model
                    if (inputFileType == InputFileType.ModelZip)
                    {
                        // Both branches set the same three settings: the model name becomes the
                        // ADT identifier, persistence is turned on and the provider becomes
                        // "AzureDigitalTwinsService".
                        if (isAppSettingFile)
                        {
                            // Deserializing into an ExpandoObject keeps every key in the file,
                            // including ones this code does not know about, when it is written
                            // back.
                            ExpandoObject json = System.Text.Json.JsonSerializer.Deserialize<ExpandoObject>(File.ReadAllText(pathToRtdtModelInputJsonFile));
                            var jsonDict = (IDictionary<string, object>)json;
                            if (jsonDict.ContainsKey("AzureDigitalTwinModelName"))
                            {
                                jsonDict["AzureDigitalTwinModelName"] = ADTModelIdentifier;
                            }
                            else
                            {
                                jsonDict.Add("AzureDigitalTwinModelName", ADTModelIdentifier);
                            }
                            if (jsonDict.ContainsKey("EnablePersistence"))
                            {
                                jsonDict["EnablePersistence"] = true;
                            }
                            else
                            {
                                jsonDict.Add("EnablePersistence", true);
                            }
                            if (jsonDict.ContainsKey("PersistenceProvider"))
                            {
                                jsonDict["PersistenceProvider"] = "AzureDigitalTwinsService";
                            }
                            else
                            {
                                jsonDict.Add("PersistenceProvider", "AzureDigitalTwinsService");
                            }
                            // The rewritten file is indented; key order follows the dictionary,
                            // with any new keys added at the end.
                            var serializerOptions = new JsonSerializerOptions { WriteIndented = true };
                            var updatedModelJson = System.Text.Json.JsonSerializer.Serialize(jsonDict, serializerOptions);
                            File.WriteAllText(pathToRtdtModelInputJsonFile, updatedModelJson);
                        }
                        else
                        {
                            digitalTwinConfig.AzureDigitalTwinModelName = ADTModelIdentifier;
                            digitalTwinConfig.EnablePersistence = true;
                            digitalTwinConfig.PersistenceProviderName = "AzureDigitalTwinsService";
                            var updatedModelJson = Newtonsoft.Json.JsonConvert.SerializeObject(digitalTwinConfig, Newtonsoft.Json.Formatting.Indented);
                            File.WriteAllText(pathToRtdtModelInputJsonFile, updatedModelJson);
                        }
                        // The old archive is renamed rather than deleted, so it is still on disk
                        // if building the new one throws. File.Move throws when a ".bak" file is
                        // already there, which also ends in -8.
                        File.Move(pathToRtdtModelInputZipFile, pathToRtdtModelInputZipFile + ".bak");
                        // Builds the archive from the working folder with the extracted files and
                        // the rewritten configuration; entries sit at the archive root because the
                        // base directory is not included.
                        ZipFile.CreateFromDirectory(modelWorkingDirectory, pathToRtdtModelInputZipFile, CompressionLevel.Optimal, false);
                        File.Delete(pathToRtdtModelInputZipFile + ".bak");
                    }
                }
                else // else file exists, but was not supposed to be overwritten
                {
                    // Both messages stay empty for this code, so callers must go by the number
                    // alone.
                    result.Item1 = -7;
                    return result;
                }
            }
            catch(Exception e)
            {
                // Every exception thrown above ends here, including unsupported property types and
                // a malformed model identifier, and becomes code -8.
                var preMessage = "Error producing the Azure digital twins service model";
                var sb = new StringBuilder();
                e.WriteTo(sb);
                result.Item2 = LocalToolbox.MessageBuilder(preMessage, e);
                result.Item3 = $"{preMessage}: {sb.ToString()}";
                result.Item1 = -8;
            }
            return result;
        }

        /// <summary>
        /// Reads a rules-engine model file and lists the members that are to become DTDL properties
        /// and telemetry. Each name has every run of characters outside [A-Za-z0-9_] replaced by
        /// one "_", e.g. "Inlet Temp (C)" becomes "Inlet_Temp_C_".
        /// </summary>
        public  static (RulesBasedModelPropertyInfo[] ModelProperties, RulesBasedModelPropertyInfo [] TelemetryProperties) BuildRulesBasedModelPropertInfo(string pathToRuleDefModelDotJsonFile)
        {
            List<RulesBasedModelPropertyInfo> lstModelProperties = new List<RulesBasedModelPropertyInfo>();
            List<RulesBasedModelPropertyInfo> lstTelemetryProperties = new List<RulesBasedModelPropertyInfo>();
            var datamodelStr = File.ReadAllText(pathToRuleDefModelDotJsonFile);
            Regex rx = new Regex(@"([^A-Za-z0-9_]+)");

            var dataModel = JsonConvert.DeserializeObject<RulesEngineModel>(datamodelStr);
            foreach(var prop in dataModel.InstanceProperties)
            {
                Type modelPropType = null;
                // Only the four listed property kinds get a type; any other kind leaves
                // modelPropType null, and the property is left out of the model.
                switch(prop.Type)
                {
                    case ModelPropertyType.Number:
                        modelPropType = typeof(double);
                        break;
                    case ModelPropertyType.Boolean:
                        modelPropType = typeof(bool);
                        break;
                    case ModelPropertyType.String:
                        modelPropType = typeof(String);
                        break;
                    case ModelPropertyType.DateTimeString:
                        modelPropType = typeof(DateTime);
                        break;
                }
                var name = rx.Replace(prop.Name, "_");
                if (modelPropType != null)
                {
                    lstModelProperties.Add( new RulesBasedModelPropertyInfo() { Name = name, PropertyType = modelPropType} );
                }
            }
            // Each event list becomes a property named "eventList__" plus its cleaned name, typed
            // List<RulesEngineEvent>; BuildTypeSchema turns it into a map whose values are an
            // object schema.
            if (dataModel.EventListDefinitions!=null && dataModel.EventListDefinitions.Count > 0)
            {
                foreach (var prop in dataModel.EventListDefinitions)
                {
                    var name = rx.Replace(prop.Name, "_");
                    lstModelProperties.Add(new RulesBasedModelPropertyInfo() { Name = "eventList__" + name, PropertyType = typeof(List<RulesEngineEvent>) });
                }
            }
            // Anomaly detection definitions add one "datapoints__" property per watched property
            // name, typed as a list of data points, which likewise becomes a map schema.
            if (dataModel.PropertyAnomalyDetectionDefinitions != null && dataModel.PropertyAnomalyDetectionDefinitions.Count > 0)
            {
                foreach (var prop in dataModel.PropertyAnomalyDetectionDefinitions)
                {
                    var name = rx.Replace(prop.PropertyName, "_");
                    lstModelProperties.Add(new RulesBasedModelPropertyInfo() { Name = "datapoints__" + name, PropertyType = typeof(List<AnomalyDetectionDataPoint>) });
                }
            }
            // telemetry
            foreach (var prop in dataModel.MessageProperties.Incoming)
            {
                Type modelPropType = null;
                switch (prop.Type)
                {
                    case ModelPropertyType.Number:
                        modelPropType = typeof(double);
                        break;
                    case ModelPropertyType.Boolean:
                        modelPropType = typeof(bool);
                        break;
                    case ModelPropertyType.String:
                        modelPropType = typeof(String);
                        break;
                    case ModelPropertyType.DateTimeString:
                        modelPropType = typeof(DateTime);
                        break;
                }
                var name = rx.Replace(prop.Name, "_");
                if (modelPropType != null)
                {
                    lstTelemetryProperties.Add(new RulesBasedModelPropertyInfo() { Name = name, PropertyType = modelPropType });
                }
            }
            return (ModelProperties: lstModelProperties.ToArray(), TelemetryProperties: lstTelemetryProperties.ToArray());
        }
        /// <summary>
        /// Builds the top-level interface, whose id is the given identifier. The version is read
        /// after the last ';' and falls back to 1 when that part is not an integer. For example,
        /// "dtmi:com:x:pump;2" gives the component schema "dtmi:com:x:pump:rtdt;2", while
        /// "dtmi:com:x:pump;v2" gives "dtmi:com:x:pump:rtdt;1".
        /// </summary>
        public static string ProduceADTModelImpl(string modelId, string modelDisplayName, bool addTestProperties = false)
        {
            var lastSemicolon = modelId.LastIndexOf(';');
            if (lastSemicolon < 0)
            {
                throw new ArgumentException("Azure digital twins model name must be in the format dtmi:<domain>:<unique-model-identifier>;<model-version-number>.", modelId);
            }
            if (!int.TryParse(modelId.Substring(lastSemicolon + 1, modelId.Length - lastSemicolon - 1), out int version))
            {
                version = 1; //default
            }
            var complexSchemaBaseName = $"{modelId.Substring(0, lastSemicolon)}:rtdt;{version}";
            var contents = new List<CommonItem>();

            // The four test properties come before the component and use fixed names, so a
            // generated member list never collides with them in this interface.
            if (addTestProperties)
            {
                contents.Add(new PropertyItem() { Name = "intProp", Schema = Toolbox.GetDisplayName(Schema.Integer) });
                contents.Add(new PropertyItem() { Name = "dateTimeProp", Schema = Toolbox.GetDisplayName(Schema.DateTime) });
                contents.Add(new PropertyItem() { Name = "doubleProp", Schema = Toolbox.GetDisplayName(Schema.Double) });
                contents.Add(new PropertyItem() { Name = "stringProp", Schema = Toolbox.GetDisplayName(Schema.String) });
            }
            contents.Add(new ComponentItem() { Name = "aldator_rtdt", Schema = complexSchemaBaseName });
            var ADTModel = new AzureDTModelPrototype()
            {
                Id = modelId,
                DisplayName = modelDisplayName,
                Contents = contents
            };
            // Null members such as the unset Schemas list are left out of the JSON instead of
            // being written as null.
            return Newtonsoft.Json.JsonConvert.SerializeObject(ADTModel, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
        }

        /// <summary>
        /// Builds the component interface whose id is "&lt;base&gt;:rtdt;&lt;version&gt;". This
        /// must equal the schema that ProduceADTModelImpl gives the aldator_rtdt component.
        /// </summary>
        public static string ProduceAldaTorRTDTModel(string originalModelId, string componentModelDisplayName, PropertyInfo[] propertyInfo, PropertyInfo[] telementryInfo, 
                                                      RulesBasedModelPropertyInfo[] rbModelPropertyInfo, RulesBasedModelPropertyInfo[] rbModelTelemetryInfo, bool inlineScheme)
        {
            // If the identifier had no ';' this is -1 and the Substring calls below throw, which
            // is why ProduceADTModel calls ProduceADTModelImpl first.
            var lastSemicolon = originalModelId.LastIndexOf(';');

            if (!int.TryParse(originalModelId.Substring(lastSemicolon + 1, originalModelId.Length - lastSemicolon - 1), out int version))
            {
                version = 1; //default
            }
            // Derived exactly as in ProduceADTModelImpl, so the top-level component's schema
            // refers to this interface.
            var modelId = $"{originalModelId.Substring(0, lastSemicolon)}:rtdt;{version}";
            // The prefix for complex schema ids is the identifier without its version, e.g.
            // "dtmi:com:x:pump".
            var complexSchemaBaseName = $"{originalModelId.Substring(0, lastSemicolon)}" ?? "";
            var contents = new List<CommonItem>();
            var schemas = new List<ComplexCommonSchema>();

            // The rules-engine arrays are used only when they hold at least one property;
            // otherwise the reflected arrays are used.
            if (rbModelPropertyInfo != null && rbModelPropertyInfo.Length > 0)
            {
                BuildComponentForRulesBasedModel(contents, schemas, complexSchemaBaseName, rbModelPropertyInfo, rbModelTelemetryInfo, version, inlineScheme);
            }
            else
            {
                BuildComponentModel(contents, schemas, complexSchemaBaseName, propertyInfo, telementryInfo, version, inlineScheme);
            }

            // With inlineScheme each item carries its full schema object and Schemas is nulled, so
            // it drops out of the JSON; without it, items hold schema ids and the definitions go
            // in this list.
            var ADTRTDTModel = new AzureDTModelPrototype()
            {
                Id = modelId,
                DisplayName = componentModelDisplayName,
                Contents = contents,
                Schemas = inlineScheme ? null : schemas
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(ADTRTDTModel, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
        }

        public static void BuildComponentForRulesBasedModel(List<CommonItem> contents, List<ComplexCommonSchema> schemas, string complexSchemaBaseName, RulesBasedModelPropertyInfo[] propertyInfo, RulesBasedModelPropertyInfo[] telementryInfo, int version, bool inlineScheme)
        {
            // One counter serves both passes, so ids numbered while building telemetry keep
            // counting on from those used for properties.
            var iteration = 0;
            BuildProperties(ADTMetamodelClass.Property, contents, schemas, complexSchemaBaseName, propertyInfo, inlineScheme, version, ref iteration);
            BuildProperties(ADTMetamodelClass.Telemetry, contents, schemas, complexSchemaBaseName, telementryInfo, inlineScheme, version, ref iteration);
        }

        public static void BuildComponentModel(List<CommonItem> contents, List<ComplexCommonSchema> schemas, string complexSchemaBaseName, PropertyInfo[] propertyInfo, PropertyInfo[] telementryInfo, int version , bool inlineScheme)
        {
            var iteration = 0;
            BuildProperties(ADTMetamodelClass.Property, contents, schemas, complexSchemaBaseName, propertyInfo, inlineScheme, version, ref iteration);
            BuildProperties(ADTMetamodelClass.Telemetry, contents, schemas, complexSchemaBaseName, telementryInfo, inlineScheme, version, ref iteration);
        }

        /// <summary>
        /// Handles both PropertyInfo and RulesBasedModelPropertyInfo elements. For each one it
        /// reads the name and type, skips indexers and names already in contents, builds a schema
        /// and adds a Property or Telemetry item. Any other targetType adds nothing, although
        /// BuildTypeSchema still runs and may add entries to schemas.
        /// </summary>
        public static void BuildProperties<T>(ADTMetamodelClass targetType, List<CommonItem> contents, List<ComplexCommonSchema> schemas, string complexSchemaBaseName,
                                              T[] propertyList, bool inlineScheme, int version, ref int iteration)
        {
            (Schema schemaType, object schema, string complexSchemaID) typeInfo = (Schema.Unknown, "unsupported", "unsupported");
            string propName = string.Empty;
            Type propType = null;
            bool isNotIndexed = true;
            foreach (T pi in propertyList)
            {
                if (pi as PropertyInfo != null)
                {
                    propName = (pi as PropertyInfo).Name;
                    propType = (pi as PropertyInfo).PropertyType;
                    // Indexers (this[...]) report index parameters and hold no single value to
                    // describe, so they are left out.
                    isNotIndexed = (pi as PropertyInfo).GetIndexParameters().Length == 0;
                }
                else if (pi as RulesBasedModelPropertyInfo != null)
                {
                    propName = (pi as RulesBasedModelPropertyInfo).Name;
                    propType = (pi as RulesBasedModelPropertyInfo).PropertyType;
                    
                }
                // A name already in contents (an incoming property named as an instance
                // property) is not added again, so the interface holds each name once.
                if (isNotIndexed && !contents.Exists(c => c.Name == propName))
                {
                    // Nested complex types land in schemas as a side effect of this call; only the
                    // returned schema value goes into the item.
                    typeInfo = BuildTypeSchema(schemas, complexSchemaBaseName, propName, propType, inlineScheme, version, ref iteration);

                    if (targetType == ADTMetamodelClass.Telemetry)
                    {
                        contents.Add(new TelemetryItem() { Name = propName, Schema = typeInfo.schema });
                    }
                    else if (targetType == ADTMetamodelClass.Property)
                    {
                        contents.Add(new PropertyItem() { Name = propName, Schema = typeInfo.schema });
                    }
                }
            }
        }

        /// <summary>
        /// Returns the DTDL kind, the schema value to place in an item, and the id of a complex
        /// schema. The schema value is a primitive name, or for complex types either a schema id
        /// or, when inlineScheme is set, the full schema object. Complex ids have the form
        /// "&lt;base&gt;:&lt;property&gt;:&lt;type&gt;;&lt;version&gt;" in lower case, and element
        /// and member types are built by recursion.
        /// </summary>
        public static (Schema schemaType, object schema, string complexSchemaID) BuildTypeSchema(List<ComplexCommonSchema> schemas, string complexSchemaBaseName,
                                                   string propertyName, Type propertyType, bool inlineScheme, int version, ref int iteration)
        {
            (Schema schemaType, object schema, string complexSchemaID) typeInfo = (Schema.Unknown, "unsupported", "unsupported");
            // Counts every call, primitive and nested ones included; the count is only used to
            // make repeated inline ids unique.
            iteration++;
            if (string.IsNullOrEmpty(propertyName))
            {
                // Element types of arrays and collections are passed an empty name, so their ids
                // use "data", e.g. "dtmi:com:x:pump:data:rulesengineevent;1".
                propertyName = "data";
            }
            // A nullable value type is described by its underlying type.
            propertyType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            // Matching is on the short type name, not the full name.
            switch (propertyType.Name)
            {
                case "Boolean":
                    typeInfo.schemaType = Schema.Boolean;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.Boolean);
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.Boolean);
                    break;
                // All 8-, 16- and 32-bit integer types become integer, and the 64-bit ones become
                // long.
                case "Byte":
                case "SByte":
                case "Int16":
                case "UInt16":
                case "Int32":
                case "UInt32":
                    typeInfo.schemaType = Schema.Integer;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.Integer);
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.Integer);
                    break;
                case "Int64":
                case "UInt64":
                    typeInfo.schemaType = Schema.Long;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.Long);
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.Long);
                    break;
                case "Single":
                case "float":
                    typeInfo.schemaType = Schema.Float;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.Float);
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.Float);
                    break;
                // Decimal is described as double.
                case "Double":
                case "Decimal":
                    typeInfo.schemaType = Schema.Double;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.Double);
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.Double);
                    break;
                case "String":
                    typeInfo.schemaType = Schema.String;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.String);
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.String);
                    break;
                case "DateTime":
                case "DateTimeOffset":
                    typeInfo.schemaType = Schema.DateTime;
                    typeInfo.schema = Toolbox.GetDisplayName(Schema.DateTime); 
                    typeInfo.complexSchemaID = Toolbox.GetDisplayName(Schema.DateTime);
                    break;
                default:
                    {
                        // Generic and array markers are removed from the name, e.g. "List`1"
                        // becomes "List_1" and "Int32[]" becomes "Int32". With base
                        // "dtmi:com:x:pump", property "eventList__Alarms" and version 1 the id is
                        // "dtmi:com:x:pump:eventlist__alarms:list_1;1".
                        var typeName = propertyType.Name.Replace('`', '_');
                        typeName = typeName.Replace("[]", "");
                        typeInfo.complexSchemaID = $"{complexSchemaBaseName}:{propertyName}:{typeName};{version}".ToLower();
                        // A schema with this id may already exist when the same property name and
                        // type occur twice.
                        var existingSchema = schemas.Find(x => x.Id == typeInfo.complexSchemaID);
                        if (existingSchema != null)
                        {
                            typeInfo.schemaType = existingSchema.SchemaType;
                            if (inlineScheme)
                            {
                                // When schemas are inlined, the counter goes into the id, e.g.
                                // "...:list_13;1", and a full new schema is built under that id by
                                // the code below.
                                typeInfo.complexSchemaID = $"{complexSchemaBaseName}:{propertyName}:{typeName}{iteration};{version}".ToLower();
                            }
                            typeInfo.schema = typeInfo.complexSchemaID;
                            // When schemas are not inlined, the existing definition is reused by
                            // reference, so each id appears only once in the Schemas list.
                            if (!inlineScheme)
                            {
                                return typeInfo;
                            }
                        }

                        // check if property type is enum
                        if (propertyType.IsEnum)
                        {
                            var enumList = new List<EnumValueCommon>();
                            FieldInfo[] fieldInfos = propertyType.GetFields();
                            for (int index = 0; index < fieldInfos.Length; index++)
                            {
                                FieldInfo item = fieldInfos[index];
                                // Reflection on an enum also returns the instance field holding
                                // the underlying value, whose type is the integer type and not the
                                // enum, so this test keeps only the named constants.
                                if (item.FieldType.IsEnum)
                                {
                                    // The raw constant is unboxed straight to int, so only
                                    // int-backed enums convert; any other underlying type makes
                                    // the cast throw.
                                    enumList.Add(new EnumValueInt() { Name = item.Name, DisplayName = item.Name, EnumValue = (int)item.GetRawConstantValue() });
                                }
                            }
                            var schema = new EnumSchema()
                            {
                                Id = typeInfo.complexSchemaID,
                                ValueSchema = EnumValueSchema.integer,
                                EnumValues = enumList
                            };
                            typeInfo.schemaType = Schema.Enum;
                            typeInfo.schema = inlineScheme ? (object)schema : typeInfo.complexSchemaID;
                            // Added even when inlined: the Schemas list is then dropped from the
                            // output, but the entry still lets the lookup above find this id.
                            schemas.Add(schema);
                        }
                        else
                        {
                            // Arrays become a map schema with a default key, and the element type
                            // is built recursively as the map's value.
                            if (propertyType.IsArray)
                            {
                                typeInfo.schemaType = Schema.Map;
                                Type elType = propertyType.GetElementType();
                            
                                var mapSchema = new MapSchema()
                                {
                                    Id = typeInfo.complexSchemaID,
                                    MapKey = new MapKey(),
                                    MapValue = new MapValue()
                                    {
                                        Name = propertyName + "Value",
                                        Schema = BuildTypeSchema(schemas, complexSchemaBaseName, string.Empty, elType, inlineScheme, version, ref iteration).schema
                                    }
                                };
                                typeInfo.schemaType = Schema.Map;
                                typeInfo.schema = inlineScheme ? (object)mapSchema : typeInfo.complexSchemaID;
                                schemas.Add(mapSchema);
                            }
                            else if (propertyType.IsGenericType)
                            {
                                // These one-argument collections are recognised by type name, and
                                // their element type becomes the map value.
                                if (propertyType.Name == "List`1" || propertyType.Name == "LinkedList`1" || propertyType.Name == "Queue`1" || propertyType.Name == "ConcurrentQueue`1"
                                    || propertyType.Name == "ConcurrentBag`1" || propertyType.Name == "Stack`1" || propertyType.Name == "ConcurrentStack`1" ||
                                    propertyType.Name == "HashSet`1" || propertyType.Name == "SortedSet`1")
                                {
                                    Type elType = propertyType.GetGenericArguments()[0];
                                    var mapSchema = new MapSchema()
                                    {
                                        Id = typeInfo.complexSchemaID,
                                        MapKey = new MapKey(),
                                        MapValue = new MapValue()
                                        {
                                            Name = propertyName + "Value",
                                            Schema = BuildTypeSchema(schemas, complexSchemaBaseName, string.Empty, elType, inlineScheme, version,ref iteration).schema
                                        }
                                    };
                                    typeInfo.schemaType = Schema.Map;
                                    typeInfo.schema = inlineScheme ? (object)mapSchema : typeInfo.complexSchemaID;
                                    schemas.Add(mapSchema);
                                }
                                else if (propertyType.Name == "Dictionary`2" || propertyType.Name == "SortedDictionary`2" || propertyType.Name == "ConcurrentDictionary`2" ||
                                    propertyType.Name == "SortedList`2")
                                {
                                    // For these dictionaries only the value type (argument 1) is
                                    // described; the key is left as the default MapKey.
                                    Type elType = propertyType.GetGenericArguments()[1];
                                    var mapSchema = new MapSchema()
                                    {
                                        Id = typeInfo.complexSchemaID,
                                        MapKey = new MapKey(),
                                        MapValue = new MapValue()
                                        {
                                            Name = propertyName + "Value",
                                            Schema = BuildTypeSchema(schemas, complexSchemaBaseName, string.Empty, elType, inlineScheme, version, ref iteration).schema
                                        }
                                    };
                                    typeInfo.schemaType = Schema.Map;
                                    typeInfo.schema = inlineScheme ? (object)mapSchema : typeInfo.complexSchemaID;
                                    schemas.Add(mapSchema);
                                }
                                else
                                {
                                    // Any other generic type stops the whole run; ProduceADTModel
                                    // turns this exception into code -8.
                                    throw new NotSupportedException($"The type {propertyType.Name} as a property of real-time digital twin object is not yet supported. " +
                                        $"Please contact AldaTor support (support@vendor.example) to add support for this type.");
                                }
                            }
                            else
                            {
                                var objSchema = new ObjectSchema()
                                {
                                    Id = typeInfo.complexSchemaID
                                };
                                // Added before its members are built, so a nested call that
                                // derives the same id finds this schema in the lookup above.
                                schemas.Add(objSchema);
                                var objFields = new List<ObjectField>();
                                // Public instance fields and properties become object fields, each
                                // described by a recursive call under its member name. Methods,
                                // events, constructors and nested types are skipped by the else
                                // branch below.
                                MemberInfo[] members = propertyType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                                for (int i = 0; i < members.Length; i++)
                                {
                                    MemberInfo member = members[i];
                                    Type memberType = null;
                                    if (member.MemberType == MemberTypes.Field)
                                    {
                                        memberType = (member as FieldInfo).FieldType;
                                    }
                                    else if (member.MemberType == MemberTypes.Property)
                                    {
                                        PropertyInfo propertyInfo = (PropertyInfo)member;
                                        // Indexed properties are skipped here for the same reason
                                        // as in BuildProperties.
                                        if (propertyInfo.GetIndexParameters().Length > 0)
                                            continue;
                                        memberType = propertyInfo.PropertyType;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                    var objField = new ObjectField()
                                    {
                                        Name = member.Name,
                                        Schema = BuildTypeSchema(schemas, complexSchemaBaseName, member.Name, memberType, inlineScheme, version, ref iteration).schema
                                    };
                                    objFields.Add(objField);
                                }
                                objSchema.Fields = objFields;
                                typeInfo.schemaType = Schema.Object;
                                typeInfo.schema = inlineScheme ? (object)objSchema : typeInfo.complexSchemaID;
                            }
                        }
                    }
                    break;
            }
            return typeInfo;
        }

        /// <summary>
        /// Makes sure the folder exists and holds no files. Files are deleted recursively, but the
        /// emptied subfolders stay in place, which extraction into them allows. Exceptions are
        /// swallowed, so a file that could not be deleted surfaces later when ExtractToDirectory
        /// throws, giving -8.
        /// </summary>
        public static void CleanModelWorkingDirectory(string modelWorkingDirectory)
        {
            try
            {
                if (!Directory.Exists(modelWorkingDirectory))
                {
                    Directory.CreateDirectory(modelWorkingDirectory);
                }
                else
                {
                    // cleanup previously extracted materials
                    DirectoryInfo rtdtProcessingDirectory = new DirectoryInfo(modelWorkingDirectory);
                    foreach (var modelSubDir in rtdtProcessingDirectory.EnumerateDirectories())
                    {
                        CleanModelWorkingDirectory(modelSubDir.FullName);
                    }
                    foreach (var fi in rtdtProcessingDirectory.EnumerateFiles())
                    {
                        fi.Delete();
                    }
                }
            }
            catch { } //do not fret; it's probably fine
        }
    }
}
