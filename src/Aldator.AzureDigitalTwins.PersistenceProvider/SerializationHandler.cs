/*
 * Converts twin state in both directions between in-memory twin objects and a flat record of
 * name-to-value pairs, the AzureDigitalTwinDTO. It handles two twin shapes. For a twin class,
 * reflection walks a supplied property list: scalars are copied as they are, arrays and
 * one-argument collections become dictionaries keyed "0", "1", ..., and dictionaries pass through
 * unchanged. Reading back switches on each property's short type name, and collections are rebuilt
 * by parsing the value's text as JSON. For rule-based twins, instance properties are typed by
 * their declared kind, and event lists and anomaly data points go under prefixed names cleaned by
 * the shared regex, so writer and reader must agree on names and index keys.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// This is a helper class to provide serialization support for aldator real-time digital twin to ADT persistence.
    /// 
    /// </summary>
    public static class SerializationHandler
    {
        // illegal characters for ADT property name: `{`, `}`, `:`, `/`, `(`, `)`, `\` and white space.
        private static Regex _regex = new Regex("([^A-Za-z0-9_]+)");  


        /// <summary>
        /// Serialize a Aldator Real-time digital twin instance to Azure digital twin component data transfer object
        /// </summary>
        public static AzureDigitalTwinDTO SerializeToPersistenceDTO(DigitalTwinBase rtdt, string modelId, string instanceId, PropertyInfo[] dtTypeProperties)
        {
            // Every record from this method targets the component named aldator_rtdt. Each
            // persisted property name becomes a key in PropertyValues, so the key set mirrors
            // dtTypeProperties minus indexers.
            AzureDigitalTwinDTO dto = new AzureDigitalTwinDTO()
            {
                TwinId = instanceId,
                ComponentName = "aldator_rtdt",
                ModelId = modelId,
            };

            // Properties are visited in the order of the supplied array, and only those members
            // are persisted, so the caller decides what is stored by what it passes in.
            foreach (PropertyInfo prop in dtTypeProperties)
            {
                // Indexers need arguments to be read, so they are skipped and never appear in the
                // record.
                if (prop.GetIndexParameters().Length == 0)
                {
                    // if the property is a dictionary; a nullable value type goes to the plain-value branch
                    if (prop.PropertyType.IsGenericType && Nullable.GetUnderlyingType(prop.PropertyType) == null)
                    {
                        // A non-nullable generic property, such as List<int> or
                        // Dictionary<string,double>, becomes a dictionary. A generic type with an
                        // unsupported name comes back as null and is stored as null under its
                        // name.
                        IDictionary genericPropValue = SerializeGenericParametersType(rtdt, prop);
                        dto.PropertyValues.Add(prop.Name, genericPropValue);
                    }
                    else if (prop.PropertyType.IsArray)
                    {
                        // Arrays are stored as index-keyed dictionaries, e.g. int[] {5, 7} becomes
                        // {"0": 5, "1": 7}. A null array yields an empty dictionary.
                        IDictionary arrayPropValue = SerializeArrayType(rtdt, prop);
                        dto.PropertyValues.Add(prop.Name, arrayPropValue);
                    }
                    else
                    {
                        // Scalars, strings, nullable values, enums and any other non-generic
                        // object are stored as the raw value without conversion.
                        object propValue = prop.GetValue(rtdt);
                        dto.PropertyValues.Add(prop.Name, propValue);
                    }
                }
            }

            return dto;
        }


        /// <summary>
        /// Convert a ADT Component to Digital twin base entity. This is how the data trasnfer object been serialized onto Real-time digital twin.
        /// </summary>
        public static void UpdateRTDTFromPersistenceDTO(DigitalTwinBase rtdt, AzureDigitalTwinDTO dto, PropertyInfo[] dtTypeProperties)
        {
            // only update fields from dtTypeProperties;
            // anything not in dtTypeProperties can't be represented in the real-time digital twin
            foreach (PropertyInfo prop in dtTypeProperties)
            {
                // Indexers are skipped here too, as on the write side, so the same property list
                // can serve both directions.
                if (prop.GetIndexParameters().Length == 0)
                {
                    // A name absent from the record leaves the twin's current value in place
                    // rather than resetting it.
                    if (!dto.PropertyValues.ContainsKey(prop.Name))
                    {
                        continue; // we will skip if the property is not present
                    }
                    // Matching is on the short type name. A nullable property is read as its
                    // underlying type, and a stored null stays null.
                    Type propertyType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    // A stored null is kept as null only for nullable properties, e.g. int?
                    // becomes null. A non-nullable int with a stored null goes through
                    // Convert.ToInt32, which yields 0 for null.
                    if (propertyType != prop.PropertyType && dto.PropertyValues[prop.Name] == null)
                    {
                        prop.SetValue(rtdt, null);
                        continue;
                    }
                    // Dispatch uses Type.Name, the short name without namespace, so System.Int32
                    // matches "Int32". The stored value may be in any convertible form, e.g. the
                    // long 42 or the text "42" both give 42 for an Int32 property.
                    switch (propertyType.Name)
                    {
                        case "Boolean":
                            prop.SetValue(rtdt, Convert.ToBoolean(dto.PropertyValues[prop.Name]));
                            break;
                        case "Byte":
                            prop.SetValue(rtdt, Convert.ToByte(dto.PropertyValues[prop.Name]));
                            break;
                        case "SByte":
                            prop.SetValue(rtdt, Convert.ToSByte(dto.PropertyValues[prop.Name]));
                            break;
                        case "Int16":
                            prop.SetValue(rtdt, Convert.ToInt16(dto.PropertyValues[prop.Name]));
                            break;
                        case "UInt16":
                            prop.SetValue(rtdt, Convert.ToUInt16(dto.PropertyValues[prop.Name]));
                            break;
                        case "Int32":
                            prop.SetValue(rtdt, Convert.ToInt32(dto.PropertyValues[prop.Name]));
                            break;
                        case "UInt32":
                            prop.SetValue(rtdt, Convert.ToUInt32(dto.PropertyValues[prop.Name]));
                            break;
                        case "Int64":
                            prop.SetValue(rtdt, Convert.ToInt64(dto.PropertyValues[prop.Name]));
                            break;
                        case "UInt64":
                            prop.SetValue(rtdt, Convert.ToUInt64(dto.PropertyValues[prop.Name]));
                            break;
                        case "Single":
                        case "float":
                            prop.SetValue(rtdt, Convert.ToSingle(dto.PropertyValues[prop.Name]));
                            break;
                        case "Double":
                            prop.SetValue(rtdt, Convert.ToDouble(dto.PropertyValues[prop.Name]));
                            break;
                        case "Decimal":
                            prop.SetValue(rtdt, Convert.ToDecimal(dto.PropertyValues[prop.Name]));
                            break;
                        case "String":
                            prop.SetValue(rtdt, Convert.ToString(dto.PropertyValues[prop.Name]));
                            break;
                        case "DateTime":
                            // The value's text is parsed as an ISO 8601 date-time and converted to
                            // UTC, so an offset written in the text is applied rather than kept.
                            prop.SetValue(rtdt, XmlConvert.ToDateTime(dto.PropertyValues[prop.Name].ToString(), XmlDateTimeSerializationMode.Utc));
                            break;
                        case "DateTimeOffset":
                            DateTime dateTime = XmlConvert.ToDateTime(dto.PropertyValues[prop.Name].ToString(), XmlDateTimeSerializationMode.Utc);
                            DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                            // The implicit conversion from a UTC-kind DateTime produces an offset
                            // of zero.
                            DateTimeOffset dateTimeOffset = dateTime;
                            prop.SetValue(rtdt, dateTimeOffset);
                            break;
                        default:
                            // Enum.Parse accepts a member name or numeric text, so a stored enum
                            // value, whose text is its name, parses back to the same member.
                            if (propertyType.IsEnum)
                            {
                                prop.SetValue(rtdt, Enum.Parse(propertyType, dto.PropertyValues[prop.Name].ToString()));
                            }
                            else if (prop.PropertyType.IsArray)
                            {
                                // Arrays and collections are rebuilt from the value's text parsed
                                // as JSON, so the stored value must render as a JSON object such
                                // as {"0":5,"1":7}.
                                Array arrayPropValue = DeserializeArrayType(prop.PropertyType, dto.PropertyValues[prop.Name]);
                                prop.SetValue(rtdt, arrayPropValue);
                            }
                            else if (propertyType.IsGenericType)
                            {
                                // Collections with a supported short name are rebuilt. Any other
                                // generic type yields null, and the property is set to null.
                                object genericPropValue = DeserializeGenericParametersType(prop.PropertyType, dto.PropertyValues[prop.Name]);
                                prop.SetValue(rtdt, genericPropValue);
                            }
                            else
                            {
                                // Every other type, such as a user class, is rebuilt by parsing
                                // the value's text as JSON into the declared property type.
                                object resultObject = JsonSerializer.Deserialize(dto.PropertyValues[prop.Name].ToString(), prop.PropertyType);
                                prop.SetValue(rtdt, resultObject);
                            }
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// serialize the generic paramters type property to the data transfer object for ADT persistence
        /// </summary>
        public static IDictionary SerializeGenericParametersType(DigitalTwinBase rtdt, PropertyInfo prop)
        {
            return SerializeGenericParametersType(prop.GetValue(rtdt), prop.PropertyType);
        }

        /// <summary>
        /// serialize the object using the provided the type to the data transfer object for ADT persistence
        /// </summary>
        public static IDictionary SerializeGenericParametersType(object dataSource, Type propertyType)
        {
            // Matching is by short generic name only. For these nine names the output is a
            // Dictionary<string, T>, where T is the first type argument.
            if (propertyType.Name == "List`1"
                || propertyType.Name == "LinkedList`1"
                || propertyType.Name == "Queue`1"
                || propertyType.Name == "ConcurrentQueue`1"
                || propertyType.Name == "ConcurrentBag`1"
                || propertyType.Name == "Stack`1"
                || propertyType.Name == "ConcurrentStack`1"
                || propertyType.Name == "HashSet`1"
                || propertyType.Name == "SortedSet`1")
            {
                // The result is built as a closed Dictionary<string, T> by reflection, so stored
                // values keep their element type, e.g. List<double> gives Dictionary<string,
                // double>.
                Type ogType = typeof(Dictionary<,>);
                Type elementType = propertyType.GetGenericArguments()[0];
                Type[] types = new Type[] { typeof(string), elementType };
                Type rType = ogType.MakeGenericType(types);

                // serialize this into a dictionary\
                IDictionary result = (IDictionary)Activator.CreateInstance(rType);

                Type resultType = result.GetType();

                // A null or non-enumerable source leaves the dictionary empty. Keys are zero-based
                // positions as text in enumeration order, e.g. a List {"a","b"} gives
                // {"0":"a","1":"b"}. A Stack enumerates from its top, which the reader relies on
                // when it reverses before pushing.
                if (dataSource is IEnumerable collection)
                {
                    int count = 0;
                    foreach (object item in collection)
                    {
                        // Each item is converted to the element type, then the dictionary's typed
                        // Add(string, T) is found and invoked by reflection. The counter
                        // increments after each use, so keys start at "0".
                        object castedItem = Convert.ChangeType(item, elementType);
                        resultType.GetMethod("Add", new Type[] { types[0], types[1] }).Invoke(result, new object[] { count++.ToString(), castedItem });
                    }
                }

                return result;
            }
            else if (propertyType.Name == "Dictionary`2"
                || propertyType.Name == "SortedDictionary`2"
                || propertyType.Name == "ConcurrentDictionary`2"
                || propertyType.Name == "SortedList`2")
            {
                // Dictionary-like types are returned as the same instance cast to IDictionary. No
                // index keys are added, so their own keys go into the record.
                return dataSource as IDictionary; // no changes needed
            }

            // Any other generic type, such as a custom generic class, yields null.
            return null;
        }

        /// <summary>
        /// serialize the array type to the data transfer object for ADT persistence
        /// </summary>
        public static IDictionary SerializeArrayType(DigitalTwinBase rtdt, PropertyInfo prop)
        {
            // Arrays implement ICollection, so the cast keeps the array. A null property value
            // passes through as null.
            return SerializeArrayType(prop.GetValue(rtdt) as ICollection, prop.PropertyType);
        }

        /// <summary>
        /// serialize the object using the provided the type to the data transfer object for ADT persistence
        /// </summary>
        public static IDictionary SerializeArrayType(ICollection dataSource, Type propertyType)
        {
            // The element type comes from the array type, e.g. string[] gives Dictionary<string,
            // string>.
            Type ogType = typeof(Dictionary<,>);
            Type elementType = propertyType.GetElementType();
            Type[] types = new Type[] { typeof(string), elementType };

            Type rType = ogType.MakeGenericType(types);

            // serialize this into a dictionary\
            IDictionary result = (IDictionary)Activator.CreateInstance(rType);

            Type resultType = result.GetType();

            // Items are added without conversion under keys "0", "1", ... in array order. A null
            // source returns the empty dictionary.
            if (dataSource is ICollection collection)
            {
                int count = 0;
                foreach (object item in collection)
                {
                    resultType.GetMethod("Add", new Type[] { types[0], elementType }).Invoke(result, new object[] { count++.ToString(), item });
                }
            }

            return result;
        }


        /// <summary>
        /// Deserialize the data transfer object value from ADT persistence for primitive property type
        /// </summary>
        public static object DeserializeFromPrimitiveType(Type primitiveType, string adtPropValue)
        {
            // This uses the same short-name dispatch as the property reader, but from text. A type
            // not listed, such as an enum or a collection, falls through, and the method returns
            // null.
            string propTypeName = primitiveType.Name;

            object result = null;
            switch (propTypeName)
            {
                case "Boolean":
                    // Convert.ToBoolean on text accepts "True" or "False" in any letter case, e.g.
                    // "true" gives true.
                    result = Convert.ToBoolean(adtPropValue);
                    break;
                case "Byte":
                    result = Convert.ToByte(adtPropValue);
                    break;
                case "SByte":
                    result = Convert.ToSByte(adtPropValue);
                    break;
                case "Int16":
                    result = Convert.ToInt16(adtPropValue);
                    break;
                case "UInt16":
                    result = Convert.ToUInt16(adtPropValue);
                    break;
                case "Int32":
                    result = Convert.ToInt32(adtPropValue);
                    break;
                case "UInt32":
                    result = Convert.ToUInt32(adtPropValue);
                    break;
                case "Int64":
                    result = Convert.ToInt64(adtPropValue);
                    break;
                case "UInt64":
                    result = Convert.ToUInt64(adtPropValue);
                    break;
                case "Single":
                case "float":
                    result = Convert.ToSingle(adtPropValue);
                    break;
                case "Double":
                    result = Convert.ToDouble(adtPropValue);
                    break;
                case "Decimal":
                    result = Convert.ToDecimal(adtPropValue);
                    break;
                case "String":
                    result = Convert.ToString(adtPropValue);
                    break;
                case "DateTime":
                    // The text is parsed as an ISO 8601 date-time and converted to UTC.
                    result = XmlConvert.ToDateTime(adtPropValue, XmlDateTimeSerializationMode.Utc);
                    break;
                case "DateTimeOffset":
                    DateTime dateTime = XmlConvert.ToDateTime(adtPropValue, XmlDateTimeSerializationMode.Utc);
                    DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                    // The cast from a UTC-kind DateTime gives an offset of zero.
                    result = (DateTimeOffset)dateTime;
                    break;
            }
            return result;
        }


        /// <summary>
        /// Deserialize the data transfer object value from ADT persistence for array property type
        /// </summary>
        public static Array DeserializeArrayType(Type type, object serializedValue)
        {
            Type ogType = typeof(Dictionary<,>);
            Type elementType = type.GetElementType();
            Type[] types = new Type[] { typeof(string), elementType };
            Type rType = ogType.MakeGenericType(types);


            // The value's text must be a JSON object such as {"0":5,"1":7}. It is parsed into
            // Dictionary<string, T>, with T the array's element type.
            object resultObject = JsonSerializer.Deserialize(serializedValue.ToString(), rType);

            // Values are read by reflection on the closed dictionary type. The array length equals
            // the entry count, and items are placed in the order of that Values collection, not by
            // parsing the keys.
            ICollection dicValues = resultObject.GetType().GetProperty("Values").GetValue(resultObject, null) as ICollection;
            Array arr = Array.CreateInstance(elementType, dicValues.Count);

            int i = 0;
            // Each parsed value goes to the next position, so {"0":5,"1":7} becomes an int[] {5,
            // 7}.
            foreach (object item in dicValues)
            {
                Convert.ChangeType(item, elementType);
                arr.SetValue(item, i++);
            }

            return arr;
        }


        /// <summary>
        /// Deserialize the data transfer object value from ADT persistence for generic property type
        /// </summary>
        public static object DeserializeGenericParametersType(Type type, object serializedValue)
        {
            // One-argument collections and dictionaries go to separate rebuilders. Any other name
            // returns null.
            if (type.Name == "List`1"
                || type.Name == "LinkedList`1"
                || type.Name == "Queue`1"
                || type.Name == "ConcurrentQueue`1"
                || type.Name == "ConcurrentBag`1"
                || type.Name == "Stack`1"
                || type.Name == "ConcurrentStack`1"
                || type.Name == "HashSet`1"
                || type.Name == "SortedSet`1")
            {
                return DeserializeOneGenericParameterType(type, serializedValue);
            }
            else if (type.Name == "Dictionary`2"
                 || type.Name == "SortedDictionary`2"
                 || type.Name == "ConcurrentDictionary`2"
                 || type.Name == "SortedList`2")
            {
                return DeserializeTwoGenericParametersType(type, serializedValue);
            }

            return null;
        }

        /// <summary>
        /// Rebuilds a one-argument collection from the index-keyed JSON written by
        /// SerializeGenericParametersType. The type's short name must be one of the nine handled
        /// here, which DeserializeGenericParametersType checks before calling.
        /// </summary>
        public static object DeserializeOneGenericParameterType(Type type, object serializedValue)
        {
            Type ogType = typeof(Dictionary<,>);
            Type elementType = type.GenericTypeArguments[0];
            Type[] types = new Type[] { typeof(string), elementType };
            Type rType = ogType.MakeGenericType(types);


            // The value's text is parsed into Dictionary<string, T>, so the stored value must
            // render as JSON, and items come back typed as T.
            object resultObject = JsonSerializer.Deserialize(serializedValue.ToString(), rType);

            Type ogResultType = null;
            IEnumerable resultCollection = null;

            MethodInfo addMethodInfo = null;
            Type[] targs = new Type[] { elementType };

            // The instance is created from the framework open type closed over T. The add method
            // (Add, AddLast, Enqueue or Push) is looked up on the requested type. Each choice
            // keeps stored order except the stacks, which are handled below.
            if (type.Name == "List`1")
            {
                ogResultType = typeof(List<>);
                addMethodInfo = type.GetMethod("Add", new Type[] { elementType });
            }
            else if (type.Name == "LinkedList`1")
            {
                ogResultType = typeof(LinkedList<>);
                addMethodInfo = type.GetMethod("AddLast", new Type[] { elementType });
            }
            else if (type.Name == "Queue`1")
            {
                ogResultType = typeof(Queue<>);
                addMethodInfo = type.GetMethod("Enqueue", new Type[] { elementType });
            }
            else if (type.Name == "ConcurrentQueue`1")
            {
                ogResultType = typeof(ConcurrentQueue<>);
                addMethodInfo = type.GetMethod("Enqueue", new Type[] { elementType });
            }
            else if (type.Name == "ConcurrentBag`1")
            {
                ogResultType = typeof(ConcurrentBag<>);
                addMethodInfo = type.GetMethod("Add", new Type[] { elementType });
            }
            else if (type.Name == "Stack`1")
            {
                ogResultType = typeof(Stack<>);
                // A stack is written from its top, so the stored items are pushed last to first
                // (see below) to rebuild the same top.
                addMethodInfo = type.GetMethod("Push", new Type[] { elementType });
            }
            else if (type.Name == "ConcurrentStack`1")
            {
                ogResultType = typeof(ConcurrentStack<>);
                addMethodInfo = type.GetMethod("Push", new Type[] { elementType });
            }
            else if (type.Name == "HashSet`1")
            {
                ogResultType = typeof(HashSet<>);
                // Duplicates among the stored values collapse into one set member.
                addMethodInfo = type.GetMethod("Add", new Type[] { elementType });
            }
            else if (type.Name == "SortedSet`1")
            {
                ogResultType = typeof(SortedSet<>);
                addMethodInfo = type.GetMethod("Add", new Type[] { elementType });
            }

            // The parameterless constructor is used, so the collection starts empty before the
            // stored items are added.
            resultCollection = (IEnumerable)Activator.CreateInstance(ogResultType.MakeGenericType(targs));

            ICollection dicValues = resultObject.GetType().GetProperty("Values").GetValue(resultObject, null) as ICollection;
            IEnumerable<object> values = dicValues.Cast<object>();
            // Stored {"0":3,"1":2,"2":1} is reversed to push 1, 2, 3, which leaves 3 on top as it
            // was when written.
            if (type.Name == "Stack`1" || type.Name == "ConcurrentStack`1")
            {
                values = values.Reverse();
            }
            foreach (object item in values)
            {
                // Each value is converted to T and added through the chosen method by reflection.
                object castedItem = Convert.ChangeType(item, elementType);
                addMethodInfo.Invoke(resultCollection, new object[] { castedItem });
            }

            return resultCollection;
        }

        /// <summary>
        /// Rebuilds a dictionary type by parsing the value's text as JSON into the same kind of
        /// dictionary with the requested key and value types. A null value gives null. The short
        /// name must be one of the four checked here, which the dispatcher ensures.
        /// </summary>
        public static object DeserializeTwoGenericParametersType(Type type, object serializedValue)
        {
            Type ogType = null;
            if (type.Name == "Dictionary`2")
            {
                ogType = typeof(Dictionary<,>);
            }
            else if (type.Name == "SortedDictionary`2")
            {
                ogType = typeof(SortedDictionary<,>);
            }
            else if (type.Name == "ConcurrentDictionary`2")
            {
                ogType = typeof(ConcurrentDictionary<,>);
            }
            else if (type.Name == "SortedList`2")
            {
                ogType = typeof(SortedList<,>);
            }

            // The requested type's own arguments close the open type, e.g.
            // SortedDictionary<string,double> stays SortedDictionary<string,double>.
            Type[] types = type.GenericTypeArguments;
            Type rType = ogType.MakeGenericType(types);

            object resultObject = null;
            if (serializedValue != null)
            {
                resultObject = JsonSerializer.Deserialize(serializedValue.ToString(), rType);
            }

            return resultObject;
        }






        /// <summary>
        /// Reads a record back into a rule-based twin by walking the twin's own definitions rather
        /// than the record, so record entries without a matching definition are ignored.
        /// </summary>
        public static void UpdateRuleBasedRTDTFromPersistenceDTO(RuleBasedTwinModel rtdt, AzureDigitalTwinDTO dto, PropertyInfo[] dtTypeProperties)
        {
            // Aldator.Streaming.RulesEngine.Common.DataModel.ModelPropertyObject represent parameter values for model properties
            foreach (KeyValuePair<string, ModelPropertyObject> sc in rtdt.InstanceProperties)  // eg property name is "high_limit"
            {
                // Instance property values are kept as text, so each stored value is turned into
                // its string form, e.g. a stored double 90 becomes "90".
                if (dto.PropertyValues.ContainsKey(sc.Key))
                {
                    rtdt.InstanceProperties[sc.Key].Value = dto.PropertyValues[sc.Key].ToString();
                }
            }


            // key is event_list name and the value is the list of event values in string format
            foreach (KeyValuePair<string, EventListDefinition> sc in rtdt.EventListDefinitions)  // eg event list definition nameAnd = "event_eventList_A"
            {
                // The record name is built as on the write side: the prefix plus the key, with
                // each run of characters outside letters, digits and underscore replaced by one
                // underscore. For example, "evt list-A" becomes "eventList__evt_list_A".
                string eventlistNameAdt = $"eventList__{sc.Key}";
                // convert to legal adt property name
                eventlistNameAdt = _regex.Replace(eventlistNameAdt, "_");

                if (dto.PropertyValues.ContainsKey(eventlistNameAdt))
                {
                    // Only event lists present in the record are rebuilt. Others keep their
                    // in-memory contents.
                    rtdt.EventLists[sc.Key] = new List<RulesEngineEvent>(); // reset the list

                    // The value is the dictionary itself, or its JSON text when it was read back
                    // from the service (LoadAsync keeps every value as text).
                    var eventlistAdt = dto.PropertyValues[eventlistNameAdt] as Dictionary<string, RulesEngineEvent>
                        ?? JsonSerializer.Deserialize<Dictionary<string, RulesEngineEvent>>(dto.PropertyValues[eventlistNameAdt].ToString());
                    // Entries are read by index key from "0" up to Count-1, matching the keys
                    // written by SerializeGenericParametersType, which restores the list in its
                    // stored order.
                    for (int i = 0; i < eventlistAdt.Count; i++)
                    {
                        rtdt.EventLists[sc.Key].Add(eventlistAdt[i.ToString()]);
                    }
                }
            }


            // key is sorce property name, value is collection of data points for property anomaly detection use
            foreach (KeyValuePair<string, PropertyAnomalyDetectionDefinition> sc in rtdt.PropertyAnomalyDetectionDefinitions) // eg defn is result_fault_detector_1
            {
                // The same name rule applies, e.g. "result fault/1" becomes
                // "datapoints__result_fault_1".
                string datapointsNameAdt = $"datapoints__{sc.Key}";
                // convert to legal adt property name
                datapointsNameAdt = _regex.Replace(datapointsNameAdt, "_");

                if (dto.PropertyValues.ContainsKey(datapointsNameAdt))
                {
                    var dataPointsAdt = dto.PropertyValues[datapointsNameAdt] as Dictionary<string, AnomalyDetectionDataPoint>
                        ?? JsonSerializer.Deserialize<Dictionary<string, AnomalyDetectionDataPoint>>(dto.PropertyValues[datapointsNameAdt].ToString());

                    // A fresh ManagedList sized from the definition's Size replaces the old one,
                    // and points are then added in index order "0", "1", and so on. As with event
                    // lists, a missing record entry leaves the current points in place.
                    rtdt.AnomalyDetectionDataPoints[sc.Key] = new ManagedList<AnomalyDetectionDataPoint>(sc.Value.Size);
                    for (int i = 0; i < dataPointsAdt.Count; i++)
                    {
                        rtdt.AnomalyDetectionDataPoints[sc.Key].AddItem(dataPointsAdt[i.ToString()]);
                    }
                }
            }
        }
        /// <summary>
        /// Builds the record for a rule-based twin in the aldator_rtdt component. Typed instance
        /// properties come first, then one entry per event list and per anomaly detector.
        /// </summary>
        public static AzureDigitalTwinDTO SerializeRuleBasedToPersistenceDTO(RuleBasedTwinModel rtdt, string modelId, string instanceId)
        {
            AzureDigitalTwinDTO dto = new AzureDigitalTwinDTO()
            {
                TwinId = instanceId,
                ComponentName = "aldator_rtdt",
                ModelId = modelId,
            };

            // Aldator.Streaming.RulesEngine.Common.DataModel.ModelPropertyObject represent parameter values for model properties
            foreach (KeyValuePair<string, ModelPropertyObject> sc in rtdt.InstanceProperties)
            {
                // eg sc = "high_limit", {"Name": "high_limit", "Type": 1, Value: "90.0" }
                object propValue = null;

                // The declared kind decides the stored type, e.g. {Type: Number, Value: "90.0"}
                // stores the double 90.0, and a Boolean "True" stores true. An unrecognised kind
                // stops the whole serialization with an exception.
                switch (sc.Value.Type)
                {
                    case ModelPropertyType.Boolean:
                        propValue = Convert.ToBoolean(sc.Value.Value);
                        break;
                    case ModelPropertyType.DateTimeString:
                        // An unset date is the empty text and is left out of the record.
                        if (string.IsNullOrEmpty(sc.Value.Value))
                        {
                            continue;
                        }
                        // The text is parsed with Convert.ToDateTime, which follows the current
                        // culture's formats.
                        propValue = Convert.ToDateTime(sc.Value.Value);
                        break;
                    case ModelPropertyType.Number:
                        propValue = Convert.ToDouble(sc.Value.Value);
                        break;
                    case ModelPropertyType.String:
                        propValue = sc.Value.Value;
                        break;
                    default:
                        throw new Exception("Unsupported data type for model property " + sc.Key);
                }

                // Instance property keys go in unchanged, unlike event list and data point names,
                // which are cleaned by the regex.
                dto.PropertyValues.Add(sc.Key, propValue);
            }

            // An event list is written only when the twin holds a list for the definition's key. A
            // definition without a list adds nothing.
            if (rtdt.EventListDefinitions.Count > 0)
            {
                foreach (KeyValuePair<string, EventListDefinition> sc in rtdt.EventListDefinitions)
                {
                    // sc.Key is "event_label_list", and sc.Value is `Aldator.Streaming.RulesEngine.Common.DataModel.EventListDefinition`

                    List<RulesEngineEvent> evList = rtdt.EventLists.ContainsKey(sc.Key) ? rtdt.EventLists[sc.Key] : null;
                    if (evList != null)
                    {
                        // value of type event list; eg property name = "eventList__label_evt_list", value = {"0":"label1","1":"label2"}

                        // replace Illegal character set: =[^A-Za-z0-9_] with '_', because property name must be ascii
                        var adtPropName = $"eventList__{_regex.Replace(sc.Key, "_")}";

                        // The list becomes an index-keyed dictionary, e.g. two events give {"0":
                        // first, "1": second}. The reader walks these keys in order to rebuild it.
                        dto.PropertyValues.Add(adtPropName, SerializeGenericParametersType(evList, typeof(List<RulesEngineEvent>)));
                    }
                }
            }

            if (rtdt.PropertyAnomalyDetectionDefinitions.Count > 0)
            {
                foreach (KeyValuePair<string, PropertyAnomalyDetectionDefinition> sc in rtdt.PropertyAnomalyDetectionDefinitions)
                {
                    // sc.Key is "my_anom_fault_detector", and sc.Value is `Aldator.Streaming.RulesEngine.Common.DataModel.PropertyAnomalyDetectionDefinition`

                    ManagedList<AnomalyDetectionDataPoint> dataPointCollection = rtdt.AnomalyDetectionDataPoints.ContainsKey(sc.Key) ? rtdt.AnomalyDetectionDataPoints[sc.Key] : null;
                    // A detector with no stored points adds no entry to the record.
                    if (dataPointCollection != null)
                    {
                        // value of key-value collection; eg property name = "datapoints__my_anom_fault_detector", value = {"0":{"x":1.0,"y":null},"1":{"x":2.0,"y":null}}

                        // replace Illegal character set: =[^A-Za-z0-9_] with '_'
                        var adtPropName = $"datapoints__{_regex.Replace(sc.Key, "_")}";

                        // The List type argument only picks the sequence branch and the element
                        // type. The items themselves come from enumerating Items, keyed "0", "1",
                        // ... in that order.
                        dto.PropertyValues.Add(adtPropName, SerializeGenericParametersType(dataPointCollection.Items, typeof(List<AnomalyDetectionDataPoint>)));
                    }
                }
            }


            return dto;
        }
    }
}
