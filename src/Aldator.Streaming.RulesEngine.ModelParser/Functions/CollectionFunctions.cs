/*
 * Static functions that a rules engine can call from expressions. The attributes on each public
 * method give its function name, arguments, examples and category. ADD_EVENT stores a snapshot of
 * tracked properties as a timestamped event in a named list held in the descriptor's
 * InstanceDetails.EventLists, then sorts and trims that list by its retention policy. The LAST_*
 * and RANGE_* functions turn their arguments into a start and end time and pass them to Aggregate,
 * which filters the same lists and reduces them to a count, minimum, maximum or average. The
 * GET_DURATION_* helpers build the ISO 8601 duration strings that LAST_* functions take as their
 * window, and aggregates over a list return 0 until ADD_EVENT has created it.
 */
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// Holds only static members and keeps no state of its own; every list read or changed here
    /// belongs to the ContextDescriptor passed in as the first argument.
    /// </summary>
    public class CollectionFunctions
    {
        /// <summary>
        /// Added to each function's own argument count to get the count shown in error messages;
        /// the array passed in is one longer than that because parameters[0] is the descriptor. For
        /// ADD_EVENT, 1 + 1 = 2 arguments, so the array must hold 3 entries: descriptor, list name
        /// and timestamp.
        /// </summary>
        private const int _numberOfDTVariables = 1;

        /// <summary>
        /// Expects [descriptor, eventListName, timestamp] and returns a boxed bool. It builds one
        /// event, appends it to the named list, sorts the list by time and removes events over
        /// MaxCount or past ExpirationInDays. It returns false for an unknown list name, an
        /// unparseable timestamp or any error while building the event.
        /// </summary>
        [Name("ADD_EVENT")]
        [ReturnType(ResolutionType.Action)]
        [Description("Add a new event to a given event list. The system will automatically populate the event with all properties defined for the collection associated with the event list.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the list to add an event to.")]
        [Parameter("timestamp", ResolutionType.DateTimeString, "The time stamp of the event.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("ADD_EVENT(\"MyEventList\", GET_CURRENT_TIME())", "Add a new event to MyEventList, using the current time as timestamp.")]
        [Example("ADD_EVENT(\"MyEventList\", \"2021-04-22T00:21:17Z\")", "Add a new event to MyEventList, using the specified time as timestamp.")]
        [Remarks("If the provided event list name does not exist or if the definition of the list is invalid, no event will be added.")]
        public static object AddToCollection(params object[] parameters)
        {
            // Any other array length throws before anything is read, so the event lists stay as
            // they were.
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 1;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var descriptor = parameters[0] as ContextDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Wraps the instance's properties in a collection so that DataCollection.GetProperty
            // can read tracked values from them.
            var instance = new ModelPropertyCollection() { Properties = descriptor.InstanceDetails.InstanceProperties };
            var incoming = descriptor.IncomingProperties;
            var eventDefs = descriptor.InstanceDetails.EventListDefinitions;
            // Changes made through this dictionary (a new key, a replaced or trimmed list) stay in
            // the descriptor's InstanceDetails and are what later ADD_EVENT and aggregate calls
            // see.
            var eventLists = descriptor.InstanceDetails.EventLists;
            var alertProviders = descriptor.InstanceDetails.AlertProviders;
            var dataCollections = descriptor.InstanceDetails.DataCollectionDefinitions;

            // ToString is called on each argument, so a null argument throws
            // NullReferenceException here instead of returning false.
            var collectionName = parameters[1].ToString();
            var timestampString = parameters[2].ToString();

            // With no definition there are no retention rules or tracked properties, so the call
            // stops here and creates no list.
            var eventListDefinition = eventDefs.ContainsKey(collectionName) ? eventDefs[collectionName] : null;
            if (eventListDefinition == null)
            {
                return false;
            }

            // First check to see whether we have at least an empty list.
            if (!eventLists.ContainsKey(collectionName))
            {
                // The empty list is created before the timestamp is checked, so a list exists even
                // if parsing or building the event fails. After that, aggregates no longer return
                // 0 early but go on to validate the property name, which can throw.
                eventLists.Add(collectionName, new List<RulesEngineEvent>());
            }

            // Try to parse the time
            DateTimeOffset timestamp;
            // DateTimeOffset.TryParse reads a string without an offset in the local time zone. A
            // failed parse skips all the steps below and falls through to return false.
            if (DateTimeOffset.TryParse(timestampString, out timestamp))
            {
                try
                {
                    // Add a new event
                    eventLists[collectionName].Add(GetNewEvent(collectionName, timestamp, instance, new ModelPropertyCollection(), incoming, eventDefs, eventLists, alertProviders, dataCollections));
                }
                catch (Exception)
                {
                    // Any exception here, such as a missing data collection, becomes false. The
                    // list then keeps only the events it had before this call.
                    return false;
                }

                // sort the events by datetime
                eventLists[collectionName] = eventLists[collectionName].OrderBy(e => e.EventTimeStamp).ToList();

                // remove oldest events - check MaxCount from collection.
                while (eventLists[collectionName].Count > eventListDefinition.RetentionPolicy.MaxCount)
                {
                    // Removes the oldest events first. With MaxCount 3 and 4 events after the add,
                    // one earliest event is dropped. With MaxCount 0 the list is emptied. If the
                    // new event has the earliest timestamp, it is the one removed, but the call
                    // still returns true.
                    eventLists[collectionName].RemoveAt(0);
                }

                // remove events expired
                // iterate from the end so removals do not shift the indexes still to be checked
                for (int indexEvent = eventLists[collectionName].Count - 1; indexEvent >= 0; indexEvent--)
                {
                    // Age is measured from the processing context's current time, not from the new
                    // event's timestamp, and the comparison is strict. With ExpirationInDays 7, an
                    // event 7 days and 1 hour old is removed, while one exactly 7 days old is
                    // kept.
                    if (descriptor.ProcessingContext.GetCurrentTime().Subtract(eventLists[collectionName][indexEvent].EventTimeStamp) > TimeSpan.FromDays(eventListDefinition.RetentionPolicy.ExpirationInDays))
                    {
                        eventLists[collectionName].RemoveAt(indexEvent);
                    }
                }

                // True means the event was built and added, even if the MaxCount or expiration
                // steps then removed it.
                return true;
            }

            // Reached only when the timestamp could not be parsed. The list created above stays in
            // place, possibly empty.
            return false;
        }

        /// <summary>
        /// Takes no descriptor, so parameters[0] is the duration itself. The value goes through
        /// ToString and Convert.ToInt32, so 500 or 500.0 work but 500.5 throws FormatException, and
        /// values outside Int32 range throw OverflowException.
        /// </summary>
        [Name("GET_DURATION_FROM_MILLISEC")]
        [ReturnType(ResolutionType.String)]
        [Parameter("duration", ResolutionType.Number, "A number of milliseconds representing the desired duration.")]
        [Category(FunctionCategory.Events)]
        [Example("GET_DURATION_FROM_MILLISEC(500)", "\"PT0.5S\"")]
        [Example("GET_DURATION_FROM_MILLISEC(1500)", "\"PT1.5S\"")]
        [Example("GET_DURATION_FROM_MILLISEC(60500)", "\"PT1M0.5S\"")]
        [Description("Get an ISO 8601 string representation of the duration provided in milliseconds.")]
        [Remarks("This function can be useful when calling aggregating functions such as AVERAGE, MAX, MIN as it converts a simple duration into the ISO 8601 format.")]
        public static object GetISO8601DurationFromMilliseconds(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new Exception("This function takes 1 parameter.");
            }

            TimeSpan ts = TimeSpan.FromMilliseconds(Convert.ToInt32(parameters[0].ToString()));
            // XmlConvert.ToString writes an xs:duration string and leaves out zero parts. 60500 ms
            // is 1 minute and 0.5 seconds, so the result is PT1M0.5S, and a negative input gives a
            // leading minus sign, as in -PT0.5S.
            return XmlConvert.ToString(ts);
        }

        /// <summary>
        /// Same conversion as the milliseconds version, but in whole seconds. 3610 s is 1 hour, 0
        /// minutes and 10 seconds; the zero minutes part is left out, giving PT1H10S.
        /// </summary>
        [Name("GET_DURATION_FROM_SEC")]
        [ReturnType(ResolutionType.String)]
        [Parameter("duration", ResolutionType.Number, "A number of seconds representing the desired duration.")]
        [Category(FunctionCategory.Events)]
        [Example("GET_DURATION_FROM_SEC(5)", "\"PT5S\"")]
        [Example("GET_DURATION_FROM_SEC(62)", "\"PT1M2S\"")]
        [Example("GET_DURATION_FROM_SEC(3610)", "\"PT1H10S\"")]
        [Description("Get an ISO 8601 string representation of the duration provided in seconds.")]
        [Remarks("This function can be useful when calling aggregating functions such as AVERAGE, MAX, MIN as it converts a simple duration into the ISO 8601 format.")]
        public static object GetISO8601DurationFromSeconds(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new Exception("This function takes 1 parameter.");
            }

            TimeSpan ts = TimeSpan.FromSeconds(Convert.ToInt32(parameters[0].ToString()));
            return XmlConvert.ToString(ts);
        }

        /// <summary>
        /// Whole minutes only. Once the total reaches 24 hours a day part appears: 3752 minutes is
        /// 2 days, 14 hours and 32 minutes, which gives P2DT14H32M. The output never has month or
        /// year parts.
        /// </summary>
        [Name("GET_DURATION_FROM_MIN")]
        [ReturnType(ResolutionType.String)]
        [Parameter("duration", ResolutionType.Number, "A number of minutes representing the desired duration.")]
        [Category(FunctionCategory.Events)]
        [Example("GET_DURATION_FROM_MIN(36)", "\"PT36M\"")]
        [Example("GET_DURATION_FROM_MIN(68)", "\"PT1H8M\"")]
        [Example("GET_DURATION_FROM_MIN(3752)", "\"P2DT14H32M\"")]
        [Description("Get an ISO 8601 string representation of the duration provided in minutes.")]
        [Remarks("This function can be useful when calling aggregating functions such as AVERAGE, MAX, MIN as it converts a simple duration into the ISO 8601 format.")]
        public static object GetISO8601DurationFromMinutes(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new Exception("This function takes 1 parameter.");
            }

            TimeSpan ts = TimeSpan.FromMinutes(Convert.ToInt32(parameters[0].ToString()));
            return XmlConvert.ToString(ts);
        }

        /// <summary>
        /// Whole hours only. 169 hours is 7 days and 1 hour, which gives P7DT1H.
        /// </summary>
        [Name("GET_DURATION_FROM_HR")]
        [ReturnType(ResolutionType.String)]
        [Parameter("duration", ResolutionType.Number, "A number of hours representing the desired duration.")]
        [Category(FunctionCategory.Events)]
        [Example("GET_DURATION_FROM_HR(36)", "\"P1DT12H\"")]
        [Example("GET_DURATION_FROM_HR(16)", "\"PT16H\"")]
        [Example("GET_DURATION_FROM_HR(169)", "\"P7DT1H\"")]
        [Description("Get an ISO 8601 string representation of the duration provided in hours.")]
        [Remarks("This function can be useful when calling aggregating functions such as AVERAGE, MAX, MIN as it converts a simple duration into the ISO 8601 format.")]
        public static object GetISO8601DurationFromHours(params object[] parameters)
        {
            if (parameters.Length != 1)
            {
                throw new Exception("This function takes 1 parameter.");
            }

            TimeSpan ts = TimeSpan.FromHours(Convert.ToInt32(parameters[0].ToString()));
            return XmlConvert.ToString(ts);
        }

        /// <summary>
        /// Expects [descriptor, eventListName, propertyName, duration] and averages the property
        /// over events with timestamps from now minus duration up to now, with both ends included.
        /// For example, PT1H evaluated at 12:00 covers events from 11:00 to 12:00.
        /// </summary>
        [Name("LAST_AVERAGE")]
        [ReturnType(ResolutionType.Number)]
        [Description("Compute the average for a given property within a time window between now and a date in the past determined by the provided duration.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to get an average for. It needs to be a number property.")]
        [Parameter("duration", ResolutionType.String, "A string representing a duration (expressed in the ISO 8601 format) to determine when to stop the average.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("LAST_AVERAGE(\"MyColl\", \"Temp\", \"P7D\")", "Average of Temp for events in MyColl fired in the past 7 days.")]
        [Example("LAST_AVERAGE(\"MyColl\", \"Temp\", \"GETDURATIONFROMSEC(60)\")", "Average of Temp for events in MyColl fired in the past 60 seconds.")]
        [Example("LAST_AVERAGE(\"MyColl\", \"Temp\", \"PT1H\")", "Average of Temp for events in MyColl fired in the past hour.")]
        [Remarks("If the provided collection name does not exist, or if no events were fired in the provided time window, the function will return 0.")]
        public static object LastAverage(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 2;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var descriptor = parameters[0] as ContextDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Now comes from the processing context, not the system clock, so the window follows
            // the engine's own notion of current time.
            var now = descriptor.ProcessingContext.GetCurrentTime();
            // XmlConvert.ToTimeSpan accepts only xs:duration text such as P7D or PT1H and throws
            // FormatException for anything else.
            var duration = XmlConvert.ToTimeSpan(parameters[3].ToString()); // Get from the ISO string
            var timestamp = now.Subtract(duration);

            return Aggregate(AggregatorType.Average, timestamp, now, parameters);
        }

        /// <summary>
        /// Same argument layout and window as LAST_AVERAGE, but returns the smallest value in the
        /// window.
        /// </summary>
        [Name("LAST_MIN")]
        [ReturnType(ResolutionType.Number)]
        [Description("Compute the minimum value for a given property within a time window between now and a date in the past determined by the provided duration.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to get an average for. It needs to be a number property.")]
        [Parameter("duration", ResolutionType.String, "A string representing a duration (expressed in the ISO 8601 format) to determine when to stop the average.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("LAST_MIN(\"MyColl\", \"Temp\", \"P7D\")", "Minimum of Temp for events in MyColl fired in the past 7 days.")]
        [Example("LAST_MIN(\"MyColl\", \"Temp\", \"GETDURATIONFROMSEC(60)\")", "Minimum of Temp for events in MyColl fired in the past 60 seconds.")]
        [Example("LAST_MIN(\"MyColl\", \"Temp\", \"PT1H\")", "Minimum of Temp for events in MyColl fired in the past hour.")]
        [Remarks("If the provided collection name does not exist, or if no events were fired in the provided time window, the function will return 0.")]
        public static object LastMin(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 2;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var descriptor = parameters[0] as ContextDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            var now = descriptor.ProcessingContext.GetCurrentTime();
            var duration = XmlConvert.ToTimeSpan(parameters[3].ToString());
            var timestamp = now.Subtract(duration);

            return Aggregate(AggregatorType.Min, timestamp, now, parameters);
        }

        /// <summary>
        /// Same argument layout and window as LAST_AVERAGE, but returns the largest value in the
        /// window.
        /// </summary>
        [Name("LAST_MAX")]
        [ReturnType(ResolutionType.Number)]
        [Description("Compute the minimum value for a given property within a time window between now and a date in the past determined by the provided duration.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to get an average for. It needs to be a number property.")]
        [Parameter("duration", ResolutionType.String, "A string representing a duration (expressed in the ISO 8601 format) to determine when to stop the average.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("LAST_MAX(\"MyColl\", \"Temp\", \"P7D\")", "Max of Temp for events in MyColl fired in the past 7 days.")]
        [Example("LAST_MAX(\"MyColl\", \"Temp\", \"GETDURATIONFROMSEC(60)\")", "Max of Temp for events in MyColl fired in the past 60 seconds.")]
        [Example("LAST_MAX(\"MyColl\", \"Temp\", \"PT1H\")", "Max of Temp for events in MyColl fired in the past hour.")]
        [Remarks("If the provided collection name does not exist, or if no events were fired in the provided time window, the function will return 0.")]
        public static object LastMax(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 2;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var descriptor = parameters[0] as ContextDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            var now = descriptor.ProcessingContext.GetCurrentTime();
            var duration = XmlConvert.ToTimeSpan(parameters[3].ToString());
            var timestamp = now.Subtract(duration);

            return Aggregate(AggregatorType.Max, timestamp, now, parameters);
        }

        /// <summary>
        /// Expects [descriptor, eventListName, duration]. The duration therefore sits at index 2,
        /// the slot that Aggregate would read as a property name for the other aggregators. For
        /// Count, Aggregate does not read that slot.
        /// </summary>
        [Name("LAST_COUNT_EVENTS")]
        [ReturnType(ResolutionType.Number)]
        [Description("Count how many events have been triggered within a time window between now and a date in the past determined by the provided duration.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the collection to count events for.")]
        [Parameter("duration", ResolutionType.String, "A string representing a duration (expressed in the ISO 8601 format).")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("LAST_COUNT_EVENTS(\"MyColl\", \"P7D\")", "Count events in MyColl fired in the past 7 days.")]
        [Example("LAST_COUNT_EVENTS(\"MyColl\", \"GETDURATIONFROMSEC(60)\")", "Count events in MyColl fired in the past 60 seconds.")]
        [Example("LAST_COUNT_EVENTS(\"MyColl\", \"PT1H\")", "Count events in MyColl fired in the past hour.")]
        [Remarks("If the provided collection name does not exist, the function will return 0.")]
        public static object LastCount(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 1;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var descriptor = parameters[0] as ContextDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            var now = descriptor.ProcessingContext.GetCurrentTime();
            var duration = XmlConvert.ToTimeSpan(parameters[2].ToString());
            var timestamp = now.Subtract(duration);

            // Returns a boxed int: the number of events in the window, or 0 if none match or the
            // list has not been created yet.
            return Aggregate(AggregatorType.Count, timestamp, now, parameters);
        }

        /// <summary>
        /// Expects [descriptor, eventListName, startDate, endDate] and counts events between the
        /// two dates, with both ends included. The dates are parsed before the descriptor is
        /// checked, so a bad date throws FormatException first.
        /// </summary>
        [Name("RANGE_COUNT_EVENTS")]
        [ReturnType(ResolutionType.Number)]
        [Description("Count how many events have been triggered in a time window between startDate and endDate.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("startDate", ResolutionType.DateTimeString, "The date and time we should start counting events from.")]
        [Parameter("endDate", ResolutionType.DateTimeString, "The date and time we should stop counting events to.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("RANGE_COUNT_EVENTS(\"MyColl\", \"2021-03-04\", \"2021-03-15\")", "Count events in MyColl fired between 3/4/21 and 3/15/21.")]
        [Example("RANGE_COUNT_EVENTS(\"MyColl\", \"2021-03-04\", GET_CURRENT_TIME())", "Count events in MyColl fired between 3/4/21 and now.")]
        [Remarks("If the provided collection name does not exist, the function will return 0.")]
        public static object RangeCount(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 2;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var startTime = DateTimeOffset.Parse(parameters[2].ToString());
            // A date-only string parses as midnight at the start of that day in the local offset.
            // So with an endDate of 2021-03-15, events later on the 15th fall outside the range.
            var endTime = DateTimeOffset.Parse(parameters[3].ToString());

            return Aggregate(AggregatorType.Count, startTime, endTime, parameters);
        }

        /// <summary>
        /// Expects [descriptor, eventListName, propertyName, startDate, endDate]. Unlike
        /// RANGE_COUNT, the dates sit at indexes 3 and 4 because the property name takes index 2.
        /// </summary>
        [Name("RANGE_AVERAGE")]
        [ReturnType(ResolutionType.Number)]
        [Description("Compute the average for a given property within a time window defined by a start date and an end date.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to get an average for. It needs to be a number property.")]
        [Parameter("startDate", ResolutionType.DateTimeString, "The date and time we should start computing the average from.")]
        [Parameter("endDate", ResolutionType.DateTimeString, "The date and time we should stop computing the average to.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("RANGE_AVERAGE(\"MyColl\", \"Temp\", \"2021-03-04\", \"2021-03-15\")", "Average of Temp for events in MyColl fired between 3/4/21 and 3/15/21.")]
        [Example("RANGE_AVERAGE(\"MyColl\", \"Temp\", \"2021-03-04\", GET_CURRENT_TIME())", "Average of Temp values for events in MyColl fired between 3/4/21 and now.")]
        [Remarks("If the provided collection name does not exist, or if no events were fired in the provided time window, the function will return 0.")]
        public static object RangeAverage(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 3;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var startTime = DateTimeOffset.Parse(parameters[3].ToString());
            var endTime = DateTimeOffset.Parse(parameters[4].ToString());

            return Aggregate(AggregatorType.Average, startTime, endTime, parameters);
        }

        /// <summary>
        /// Same argument layout as RANGE_AVERAGE, but returns the largest value in the range.
        /// </summary>
        [Name("RANGE_MAX")]
        [ReturnType(ResolutionType.Number)]
        [Description("Compute the maximum value for a given property within a time window defined by a start date and an end date.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to get a maximum for. It needs to be a number property.")]
        [Parameter("startDate", ResolutionType.DateTimeString, "The date we should start computing the maximum from.")]
        [Parameter("endDate", ResolutionType.DateTimeString, "The date and time we should stop computing the maximum to.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("RANGE_MAX(\"MyColl\", \"Temp\", \"2021-03-04\", \"2021-03-15\")", "Maximum of Temp for events in MyColl fired between 3/4/21 and 3/15/21.")]
        [Example("RANGE_MAX(\"MyColl\", \"Temp\", \"2021-03-04\", GET_CURRENT_TIME())", "Maximum of Temp values for events in MyColl fired between 3/4/21 and now.")]
        [Remarks("If the provided collection name does not exist, or if no events were fired in the provided time window, the function will return 0.")]
        public static object RangeMax(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 3;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var startTime = DateTimeOffset.Parse(parameters[3].ToString());
            var endTime = DateTimeOffset.Parse(parameters[4].ToString());

            return Aggregate(AggregatorType.Max, startTime, endTime, parameters);
        }

        /// <summary>
        /// Same argument layout as RANGE_AVERAGE, but returns the smallest value in the range.
        /// </summary>
        [Name("RANGE_MIN")]
        [ReturnType(ResolutionType.Number)]
        [Description("Compute the minimum value for a given property within a time window defined by a start date and an end date.")]
        [Parameter("eventListName", ResolutionType.String, "The name of the event list containing the events to use.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to get a minimum for. It needs to be a number property.")]
        [Parameter("startDate", ResolutionType.DateTimeString, "The date we should start computing the minimum from.")]
        [Parameter("endDate", ResolutionType.DateTimeString, "The date and time we should stop computing the minimum to.")]
        [Category(FunctionCategory.Events)]
        [RequiresInstanceDetails]
        [Example("RANGE_MIN(\"MyColl\", \"Temp\", \"2021-03-04\", \"2021-03-15\")", "Minimum of Temp for events in MyColl fired between 3/4/21 and 3/15/21.")]
        [Example("RANGE_MIN(\"MyColl\", \"Temp\", \"2021-03-04\", GET_CURRENT_TIME())", "Minimum of Temp values for events in MyColl fired between 3/4/21 and now.")]
        [Remarks("If the provided collection name does not exist, or if no events were fired in the provided time window, the function will return 0.")]
        public static object RangeMin(params object[] parameters)
        {
            int numberOfExpectedFunctionParams = _numberOfDTVariables + 3;
            if (parameters.Length != numberOfExpectedFunctionParams + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedFunctionParams));
            }

            var startTime = DateTimeOffset.Parse(parameters[3].ToString());
            var endTime = DateTimeOffset.Parse(parameters[4].ToString());

            return Aggregate(AggregatorType.Min, startTime, endTime, parameters);
        }

        /// <summary>
        /// Shared core of every LAST_* and RANGE_* function. The callers have already checked the
        /// argument count, so the length check here is only a minimum. It reads the list name from
        /// index 1 and, except for Count, the property name from index 2. Callers turn their own
        /// arguments into startTime and endTime.
        /// </summary>
        private static object Aggregate(AggregatorType aggregator, DateTimeOffset startTime, DateTimeOffset endTime, params object[] parameters)
        {
            if (parameters.Length < 3)
            {
                throw new ArgumentException("Invalid parameters");
            }

            var descriptor = parameters[0] as ContextDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            var instance = new ModelPropertyCollection() { Properties = descriptor.InstanceDetails.InstanceProperties };
            var incoming = descriptor.IncomingProperties;
            var eventDefs = descriptor.InstanceDetails.EventListDefinitions;
            var eventLists = descriptor.InstanceDetails.EventLists;
            var alertProviders = descriptor.InstanceDetails.AlertProviders;
            var dataCollections = descriptor.InstanceDetails.DataCollectionDefinitions;

            var collectionName = parameters[1].ToString();
            // Count never reads index 2, since for Count functions that slot holds a duration or a
            // start date.
            var propertyName = aggregator == AggregatorType.Count ? string.Empty : parameters[2].ToString();

            // A list only exists once ADD_EVENT has run for that name. Before then this returns 0.
            if (!eventLists.ContainsKey(collectionName))
            {
                return 0;
            }

            // Reached when a list exists but its definition does not. Unlike a missing list, this
            // throws instead of returning 0.
            if (!eventDefs.ContainsKey(collectionName))
            {
                throw new Exception("This collection name does not exist.");
            }

            var eventListDefinition = eventDefs[collectionName];

            // These checks run only for Min, Max and Average. They require the definition's data
            // collection to exist and to track the property, and the property to currently resolve
            // to a Number.
            if (aggregator != AggregatorType.Count)
            {
                var dataCollectionDefinition = dataCollections.ContainsKey(eventListDefinition.DataCollectionName) ? dataCollections[eventListDefinition.DataCollectionName] : null;
                if (dataCollectionDefinition == null)
                {
                    throw new ArgumentException("The data collection named '" + eventListDefinition.DataCollectionName + "' could not be found");
                }

                if (!dataCollectionDefinition.PropertiesToTrack.Contains(propertyName))
                {
                    throw new Exception("Collection does not track a property named '" + propertyName + "'.");
                }

                // The type check uses the property's current value from the instance and incoming
                // properties, not the values stored in the events.
                var property = DataCollection.GetProperty(propertyName, instance, new ModelPropertyCollection(), incoming);
                if (property.Type != ModelPropertyType.Number)
                {
                    throw new Exception("Averages are only available for number properties");
                }
            }

            // Both bounds are included. If startTime is after endTime, nothing matches and 0 is
            // returned. The query is lazy, so it is run once by Count() and again by whichever
            // aggregation follows.
            var validEvents = eventLists[collectionName].Where(ev => (DateTimeOffset)ev.EventTimeStamp >= startTime && (DateTimeOffset)ev.EventTimeStamp <= endTime);
            int numberOfMatchingEvents = validEvents.Count();
            if (numberOfMatchingEvents > 0)
            {
                // For stored values 10, 20 and 30 in the window, Min gives 10.0, Max gives 30.0
                // and Average gives 20.0, each as a boxed double.
                switch (aggregator)
                {
                    case AggregatorType.Min:
                        return validEvents.Select(e => Convert.ToDouble(e.Properties[propertyName].Value)).Min();

                    case AggregatorType.Max:
                        return validEvents.Select(e => Convert.ToDouble(e.Properties[propertyName].Value)).Max();

                    case AggregatorType.Average:
                        return validEvents.Select(e => Convert.ToDouble(e.Properties[propertyName].Value)).Average();

                    case AggregatorType.Count:
                        // Count returns a boxed int, unlike the boxed double from the other three
                        // aggregators.
                        return validEvents.Count();
                }
            }

            // An empty window returns a boxed int 0 for every aggregator, so callers of Min, Max
            // or Average get an int here instead of a double.
            return 0;
        }

        /// <summary>
        /// Chooses which reduction Aggregate applies to the events in the window; Count also turns
        /// off the property checks.
        /// </summary>
        private enum AggregatorType
        {
            Min,
            Max,
            Average,
            Count
        }

        /// <summary>
        /// Builds an event holding one entry for each property the list's data collection tracks.
        /// Each value comes from DataCollection.GetProperty with the given instance, overrides and
        /// incoming collections. Throws ArgumentException when the data collection is missing,
        /// which AddToCollection turns into false.
        /// </summary>
        private static RulesEngineEvent GetNewEvent(string collectionName, DateTimeOffset timestamp, ModelPropertyCollection instance, ModelPropertyCollection overrides, ModelPropertyCollection incoming, Dictionary<string, EventListDefinition> eventListDefinitions, Dictionary<string, List<RulesEngineEvent>> eventLists, Dictionary<string, Aldator.Streaming.DigitalTwin.Common.AlertProviderDefinition> alertProviders, Dictionary<string, DataCollection> dataCollectionDefinitions)
        {
            // The timestamp is converted to UTC, so the offset is dropped but the instant is kept;
            // for example, 02:00 at offset +02:00 is stored as 00:00 UTC.
            var ev = new RulesEngineEvent(timestamp.UtcDateTime);
            // Uses the indexer directly because AddToCollection has already checked that this
            // definition exists.
            var eventListDefinition = eventListDefinitions[collectionName];

            var dataCollectionDefinition = dataCollectionDefinitions.ContainsKey(eventListDefinition.DataCollectionName) ? dataCollectionDefinitions[eventListDefinition.DataCollectionName] : null;
            if (dataCollectionDefinition == null)
            {
                throw new ArgumentException("The data collection named '" + eventListDefinition.DataCollectionName + "' could not be found");
            }

            foreach (var prop in dataCollectionDefinition.PropertiesToTrack)
            {
                // Values are read once here when the event is added, so later aggregates see them
                // as they were at ADD_EVENT time, not as they are now.
                ev.Properties.Add(prop, DataCollection.GetProperty(prop, instance, overrides, incoming));
            }

            return ev;
        }

        /// <summary>
        /// Resolves a dotted name: a plain name is looked up in instance, and Incoming.X is looked
        /// up as X in incoming. Any other form throws. On a match it returns whatever
        /// ModelPropertyObject.CreateNewPropertyObject produces from the stored Type and Value.
        /// </summary>
        private static ModelPropertyObject GetProperty(string propertyName, ModelPropertyCollection instance, ModelPropertyCollection incoming)
        {
            // For example, Temp splits into one part, Incoming.Temp into two parts and
            // Incoming.A.B into three parts.
            string[] splits = propertyName.Split('.');
            if (splits.Length == 1)
            {
                // A plain name that is not in instance skips this return and reaches the final
                // throw.
                if (instance.Properties.ContainsKey(propertyName))
                {
                    return ModelPropertyObject.CreateNewPropertyObject(instance.Properties[propertyName].Type, instance.Properties[propertyName].Value);
                }
            }
            else if (splits.Length == 2)
            {
                ModelPropertyCollection properties = null;

                // Incoming is the only namespace accepted, and the match is case-sensitive, so
                // incoming.Temp throws as an invalid namespace.
                if (splits[0] == "Incoming")
                {
                    properties = incoming;
                }
                else
                {
                    throw new Exception("Invalid property namespace: " + splits[0]);
                }

                if (properties != null)
                {
                    if (properties.Properties.ContainsKey(splits[1]))
                    {
                        return ModelPropertyObject.CreateNewPropertyObject(properties.Properties[splits[1]].Type, properties.Properties[splits[1]].Value);
                    }
                    else
                    {
                        // A valid namespace with an unknown property gives a different message
                        // from a badly formed name.
                        throw new Exception("Cannot find a property named " + propertyName);
                    }
                }
            }

            // Reached for a plain name missing from instance and for any name with three or more
            // parts, such as Incoming.A.B.
            throw new Exception("Invalid property name: " + propertyName);
        }
    }
}
