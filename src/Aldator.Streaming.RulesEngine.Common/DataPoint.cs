/*
 * Detects trend changes in a per-property numeric stream and reports them as change-point
 * anomalies. Each call to AnomalyDetector.DetectTrendChange averages the model's recent data
 * points and appends that average to a bounded buffer whose x-axis is milliseconds relative to the
 * buffer. It then fits a least-squares line over a window of those averages and keeps the slope in
 * a second bounded buffer. Once enough calls have been made, a slope steeper than a threshold
 * derived from the average, or a return to a flat trend, starts a search back through stored
 * slopes for the moment the trend turned, which is reported unless already reported or throttled.
 * ManagedList supplies the fixed-size, oldest-first-evicted buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aldator.Streaming.RulesEngine.ModelRuntime;

namespace Aldator.Streaming.RulesEngine.Common
{
    /// <summary>
    /// Carries one reported anomaly to RuleBasedTwinModel.ReportAnomaly; the detector fills it with
    /// Value 0 and a UTC Timestamp truncated to whole seconds.
    /// </summary>
    public class AnomalyDetails
    {
        public string PropertyName { get; set; }

        public float Value { get; set; }


        public AnomalyType Type { get; set; }

        public DateTimeOffset Timestamp { get; set; }


        public string Details { get; set; }
    }

    /// <summary>
    /// A timestamped value used for raw inputs and for the detector's moving-average and slope
    /// buffers; AdjustedTimeStamp is the x coordinate of the least-squares fit.
    /// </summary>
    [Serializable]
    public class AnomalyDetectionDataPoint
    {
        /// <summary>
        /// Fixed origin for StatTimeStamp, so that value is a millisecond offset from this instant
        /// rather than a full Unix time.
        /// </summary>
        private static DateTimeOffset _reference = new DateTimeOffset(2019, 12, 31, 1, 1, 1, TimeSpan.Zero);
        /// <summary>
        /// TimeStamp here is DateTime.MinValue with Utc kind, which DetectTrendChange treats as an
        /// unset entry when counting moving averages.
        /// </summary>
        public AnomalyDetectionDataPoint()
        {
            TimeStamp = DateTimeOffset.MinValue.UtcDateTime;
            AdjustedTimeStamp = 0;
            Data = 0;
        }

        public AnomalyDetectionDataPoint(DateTime date, float data)
        {
            TimeStamp = date;
            Data = data;
            AdjustedTimeStamp = 0;
        }

        public DateTime TimeStamp { get; set; }

        public float Data { get; set; }

        public double StatTimeStamp
        {
            get
            {
                // new DateTimeOffset(DateTime) takes its offset from the Kind, so Local and
                // Unspecified timestamps are read as local time before conversion to milliseconds.
                var date = new DateTimeOffset(TimeStamp);
                return Convert.ToDouble(date.ToUnixTimeMilliseconds() - _reference.ToUnixTimeMilliseconds());

            }
        }

        /// <summary>
        /// Milliseconds from the moving-average buffer's current origin; DetectTrendChange sets and
        /// shifts it, and both constructors leave it 0.
        /// </summary>
        public double AdjustedTimeStamp { get; set; }


    }

    public class SpikePrediction
    {
        public double[] Prediction { get; set; }
    }
    public class ChangePointPrediction
    {
        public double[] Prediction { get; set; }
    }

    /// <summary>
    /// All trend state lives in this instance across calls, so the buffers, counters and reported
    /// dates describe one property's stream in call order.
    /// </summary>
    public class AnomalyDetector
    {
        /// <summary>
        /// _slopes holds up to DataPointsCount slopes and _movingAverages up to DataPointsCount + 1
        /// averages; both are sized in the constructor, so changing DataPointsCount later does not
        /// resize them.
        /// </summary>
        private ManagedList<AnomalyDetectionDataPoint> _slopes, _movingAverages;
        public string PropertyName { get; set; } = string.Empty;

        public int DataPointsCount { get; set; }

        public double TrendSensitivity { get; set; }

        public int TrendTimeFrameInSeconds { get; set; }

        /// <summary>
        /// Neither constructor sets this, so it stays 0 unless assigned.
        /// </summary>
        public int TrendThrottlingInSeconds { get; set; }

        Dictionary<double, AnomalyDetectionDataPoint> _changePoints = new Dictionary<double, AnomalyDetectionDataPoint>();
        DateTimeOffset _lastChangePointDate = DateTimeOffset.MinValue;
        /// <summary>
        /// Every reported change-point date; a candidate equal to one of these, or less than
        /// TrendThrottlingInSeconds after one, is not reported.
        /// </summary>
        HashSet<DateTimeOffset> _existingChangePoints = new HashSet<DateTimeOffset>();
        /// <summary>
        /// Counts every call to DetectTrendChange, including calls with a null model or no data,
        /// and gates detection until DataPointsCount + window calls have been made.
        /// </summary>
        int _iteration;
        bool _testmode;
        StringBuilder _fileLog = new StringBuilder();

        /// <summary>
        /// Direction of the latest evaluated slope: 1 up, -1 down, 0 within the threshold;
        /// _previousTrend keeps the prior call's value.
        /// </summary>
        int _currentTrend;
        int _previousTrend;

        public bool TestMode
        {
            get
            {
                return _testmode;
            }
            // Setting true appends the CSV header each time, so the header precedes the rows
            // logged after it.
            set 
            {
                _testmode = value;
                if(value)
                {
                    _fileLog.AppendLine("ComputedSlope,maxSlope,average,adjustedTimeStamp,SlopeOverThreshold,FoundNewChangePoint");
                }
            }
        }

        /// <summary>
        /// Writes the accumulated log to a CSV in the current directory; the four arguments only
        /// shape the file name.
        /// </summary>
        public void CreateTestLog(string testCase, double maxValueChangeInPercentage, int timeFrameInSeconds, int delayBetweenMessagesInMilliseconds)
        {
            System.IO.File.WriteAllText(string.Format("Slopes-{0}-{1}-{2}-{3}.csv", testCase, maxValueChangeInPercentage, timeFrameInSeconds, delayBetweenMessagesInMilliseconds), _fileLog.ToString());
        }

        public AnomalyDetector()
        {
            DataPointsCount = 10;
            _slopes = new ManagedList<AnomalyDetectionDataPoint>(DataPointsCount);
            _movingAverages = new ManagedList<AnomalyDetectionDataPoint>(DataPointsCount + 1);
        }

        public AnomalyDetector(string propertyName, int dataPointsCount, bool spikeDetection, bool changePointDetection, double trendSensitivity, int trendTimeFrameInSeconds)
        {
            PropertyName = propertyName;
            DataPointsCount = dataPointsCount;
            TrendSensitivity = trendSensitivity;
            TrendTimeFrameInSeconds = trendTimeFrameInSeconds;
            _slopes = new ManagedList<AnomalyDetectionDataPoint>(DataPointsCount);
            _movingAverages = new ManagedList<AnomalyDetectionDataPoint>(DataPointsCount + 1);
        }

        /// <summary>
        /// A model that is not a RuleBasedTwinModel makes the call a no-op apart from bumping
        /// _iteration.
        /// </summary>
        public void DetectTrendChange(object ruleBasedTwinModelAsObject)
        {
            _iteration++;

            var ruleBasedTwinModel = ruleBasedTwinModelAsObject as RuleBasedTwinModel;

            if (ruleBasedTwinModel != null)
            {
                var dataPoints = ruleBasedTwinModel.AnomalyDetectionDataPoints[PropertyName];

                // Not enough data to evaluate trend change
                if (dataPoints.Items.Count > 0)
                {

                    var lastDataPoint = dataPoints.Items[dataPoints.Items.Count - 1];
                    // Until the model holds DataPointsCount points, only zero placeholders are
                    // pushed, so both buffers still advance with the stream.
                    if (dataPoints.Items.Count >= DataPointsCount)
                    {
                        var average = dataPoints.Items.Select(d => d.Data).Average();

                        double maxSlope = (Math.Abs(average) * TrendSensitivity);
                        // Given the frequency of messages being sent converting Seconds to milliseconds
                        double maxSlopeDivisor = (TrendTimeFrameInSeconds * 1000);
                        // Gives a threshold in Data units per millisecond, matching the fitted
                        // slope. Example: average 50, sensitivity 0.2 and a 60 s timeframe give 10
                        // / 60000 ≈ 0.000167. A timeframe of 0 makes the divisor 0, so no slope
                        // exceeds the threshold.
                        double maxValueChangeInPercentage = maxSlope / maxSlopeDivisor;


                        var newMovingAverage = new AnomalyDetectionDataPoint(lastDataPoint.TimeStamp, average);

                        var lastMovingAverage = _movingAverages.Items.Count > 0 ? _movingAverages.Items[_movingAverages.Items.Count - 1] : null;

                        // The first average starts the time axis at 0; each later one adds the
                        // milliseconds elapsed since the previous entry, which may be a warm-up
                        // placeholder.
                        if (lastMovingAverage == null)
                        {
                            newMovingAverage.AdjustedTimeStamp = 0;
                        }
                        else
                        {
                            // Calculate time difference between current data and previuos data in milliseconds
                            newMovingAverage.AdjustedTimeStamp = lastMovingAverage.AdjustedTimeStamp + (newMovingAverage.TimeStamp - lastMovingAverage.TimeStamp).TotalMilliseconds;

                        }

                        double adjustedTSOnFirstIteration = 0; // Adjusted TimeStamp for the first itteraton

                        // Store the AdjustedTimeStamp of the first itteration, it needs to be subracted from all the other AdjustedTimeStamp
                        if (_movingAverages.Items.Count == _movingAverages.MaxSize)
                        {
                            // When full, AddItem will evict Items[0]; subtracting its
                            // AdjustedTimeStamp from all entries makes the evicted point the
                            // origin and keeps values bounded. Example with MaxSize 3: 1000, 2000,
                            // 3000 plus new 4000 evicts 1000 and shifts to 1000, 2000, 3000.
                            adjustedTSOnFirstIteration = _movingAverages.Items[0].AdjustedTimeStamp;
                        }

                        _movingAverages.AddItem(newMovingAverage);

                        // Entries are shared references, so this also shifts newMovingAverage, and
                        // the test log records the shifted value.
                        foreach (var movingAverage in _movingAverages.Items)
                        {
                            movingAverage.AdjustedTimeStamp = movingAverage.AdjustedTimeStamp - adjustedTSOnFirstIteration; // update AdjustedTimeStamp across the buffer.
                        }

                        // It was desided to using 40  data points  for the slope calculation in order to reduce the variability of 
                        // the data (average per DataPointsCount) and the slope calculation (40  data points)
                        var minNumberOfItemsToProcess = Math.Min(40, DataPointsCount);
                        // With DataPointsCount at most 40 this needs more than DataPointsCount set
                        // entries, which means a full buffer of DataPointsCount + 1.
                        if (_movingAverages.Items.Where(a => (DateTimeOffset)a.TimeStamp != DateTimeOffset.MinValue).Count() > minNumberOfItemsToProcess)
                        {

                            // Takes the minNumberOfItemsToProcess entries ending just before the
                            // newest average; for DataPointsCount 10 and a full buffer of 11 this
                            // is GetRange(0, 10).
                            var movingAveragesToFit = (_movingAverages.Items.GetRange(_movingAverages.Items.Count - 1 - minNumberOfItemsToProcess, minNumberOfItemsToProcess));
                            var computedSlope = GetSlope(movingAveragesToFit);

                            // Store new computed slope
                            _slopes.AddItem(new AnomalyDetectionDataPoint(lastDataPoint.TimeStamp, Convert.ToSingle(computedSlope)));

                            if(TestMode)
                            {
                                // The row stays open here; the change-point flag appended after
                                // the checks completes it with a newline.
                                _fileLog.Append($"{computedSlope},{maxValueChangeInPercentage},{average},{(int)newMovingAverage.AdjustedTimeStamp},{Math.Abs(computedSlope) > maxValueChangeInPercentage}");
                            }


                            var isChangePointFound = false;
                            // _iteration includes warm-up calls, so with DataPointsCount 10
                            // detection starts on the 20th call.
                            if (_iteration >= DataPointsCount + minNumberOfItemsToProcess)
                            {
                                if (Math.Abs(computedSlope) > maxValueChangeInPercentage)
                                {
                                    // Walks back from the newest pair of stored slopes to the
                                    // first pair that changes sign or has either slope within the
                                    // threshold, and takes the older slope's time as the turn. If
                                    // no pair qualifies the date stays MinValue and nothing is
                                    // reported.
                                    DateTimeOffset dateOfChangePoint = DateTimeOffset.MinValue;

                                    // Find the date when the trend changed
                                    for (int i = _slopes.Items.Count - 2; i >= 0; i--)
                                    {
                                        if ((_slopes.Items[i + 1].Data * _slopes.Items[i].Data < 0) || (Math.Abs(_slopes.Items[i + 1].Data) < maxValueChangeInPercentage) || (Math.Abs(_slopes.Items[i].Data) < maxValueChangeInPercentage))
                                        {
                                            // SpecifyKind relabels the stored time as UTC without
                                            // converting it, and rebuilding drops sub-second parts
                                            // so dates within the same second compare equal.
                                            var utcDate = DateTime.SpecifyKind(_slopes.Items[i].TimeStamp, DateTimeKind.Utc);
                                            dateOfChangePoint = new DateTimeOffset(utcDate.Year, utcDate.Month, utcDate.Day, utcDate.Hour, utcDate.Minute, utcDate.Second, TimeSpan.FromMinutes(0));
                                            break;
                                        }
                                    }

                                    var trend = computedSlope > 0 ? "Up" : "Down";

                                    // keep track of the trend
                                    _previousTrend = _currentTrend;
                                    _currentTrend = computedSlope > 0 ? 1 : -1;

                                    // A stored date later than the candidate gives a negative
                                    // difference and also suppresses it. Example with a 60 s
                                    // throttle: a stored 12:00:00 blocks 12:00:30 but not
                                    // 12:01:30.
                                    if ((dateOfChangePoint != DateTimeOffset.MinValue) && (!_existingChangePoints.Contains(dateOfChangePoint)) && (!_existingChangePoints.Any(p => { return (dateOfChangePoint.Subtract(p).TotalSeconds) < TrendThrottlingInSeconds; })))
                                    {
                                        _existingChangePoints.Add(dateOfChangePoint);
                                        _lastChangePointDate = dateOfChangePoint;

                                        ruleBasedTwinModel.ReportAnomaly(new AnomalyDetails()
                                        {
                                            PropertyName = this.PropertyName,
                                            Type = AnomalyType.ChangePoint,
                                            Timestamp = dateOfChangePoint,
                                            Value = 0,
                                            Details = "Detected trend change: " + dateOfChangePoint.ToString("G") + ". The values appear to be going " + trend + ".",
                                        });

                                        isChangePointFound = true;
                                    }
                                }
                                else
                                {
                                    // No Trend detected
                                    DateTimeOffset dateOfChangePoint = DateTimeOffset.MinValue;

                                    // The slope is now flat; the prior direction decides how the
                                    // turn date is sought: still flat reuses the last reported
                                    // date, previously up looks for the largest stored slope,
                                    // previously down for the smallest.
                                    _previousTrend = _currentTrend;
                                    _currentTrend = 0;

                                    // time tracking. Where index zero is the last datapoint
                                    if (_previousTrend - _currentTrend == 0)
                                    {

                                        // The last reported date is reused only when it is newer
                                        // than the oldest stored slope.
                                        if(dataPoints.Items.Count > 1 && _lastChangePointDate > (DateTimeOffset)_slopes.Items[0].TimeStamp)
                                        {
                                            dateOfChangePoint = _lastChangePointDate;
                                        }
                                    }
                                    // Trend was going up and it is going down, caputre max slope
                                    else if (_previousTrend - _currentTrend > 0)
                                    {
                                        var maxSlopeForTrend = computedSlope;
                                        // Keeps the time of the largest stored slope exceeding
                                        // computedSlope; if none is larger the date stays
                                        // MinValue.
                                        for (int i = dataPoints.Items.Count - 2; i >= 0; i--)
                                        {
                                            if (_slopes.Items[i].Data > maxSlopeForTrend)
                                            {
                                                maxSlopeForTrend = _slopes.Items[i].Data;

                                                dateOfChangePoint = (DateTimeOffset)_slopes.Items[i].TimeStamp;
                                            }
                                        }
                                    }
                                    // Trend was going down and it is going up, caputre min slope
                                    else
                                    {
                                        // Keeps the time of the smallest stored slope below
                                        // computedSlope; if none is smaller the date stays
                                        // MinValue.
                                        var minSlopeForTrend = computedSlope;
                                        for (int i = dataPoints.Items.Count - 2; i >= 0; i--)
                                        {
                                            if (_slopes.Items[i].Data < minSlopeForTrend)
                                            {
                                                minSlopeForTrend = _slopes.Items[i].Data;

                                                dateOfChangePoint = (DateTimeOffset)_slopes.Items[i].TimeStamp;
                                            }
                                        }
                                    }

                                    // Keeps the wall-clock fields, drops sub-second parts and any
                                    // offset; MinValue stays MinValue and is rejected below.
                                    dateOfChangePoint = new DateTimeOffset(dateOfChangePoint.Year, dateOfChangePoint.Month, dateOfChangePoint.Day, dateOfChangePoint.Hour, dateOfChangePoint.Minute, dateOfChangePoint.Second, TimeSpan.FromMinutes(0));

                                    // The label follows the sign of a slope that is within the
                                    // threshold.
                                    var trend = computedSlope > 0 ? "Up" : "Down";

                                    if ((dateOfChangePoint != DateTimeOffset.MinValue) && (!_existingChangePoints.Contains(dateOfChangePoint)) && (!_existingChangePoints.Any(p => { return (dateOfChangePoint.Subtract(p).TotalSeconds) < TrendThrottlingInSeconds; })))
                                    {
                                        _existingChangePoints.Add(dateOfChangePoint);
                                        _lastChangePointDate = dateOfChangePoint;

                                        ruleBasedTwinModel.ReportAnomaly(new AnomalyDetails()
                                        {
                                            PropertyName = this.PropertyName,
                                            Type = AnomalyType.ChangePoint,
                                            Timestamp = dateOfChangePoint,
                                            Value = 0,
                                            Details = "Detected trend change: " + dateOfChangePoint.ToString("G") + ". The values appear to be going " + trend + ".",
                                        });

                                        isChangePointFound = true;
                                    }

                                }
                            }

                            if (TestMode)
                            {
                                _fileLog.AppendLine($",{isChangePointFound}");
                            }
                        }
                        else
                        {
                            // A zero slope keeps _slopes advancing with each call until the window
                            // check passes.
                            _slopes.AddItem(new AnomalyDetectionDataPoint(lastDataPoint.TimeStamp, 0));
                        }
                    }
                    else
                    {
                        // Placeholders carry the real timestamp with Data 0, so they count toward
                        // the window check and enter the fitted averages as zeros.
                        _movingAverages.AddItem(new AnomalyDetectionDataPoint(lastDataPoint.TimeStamp, 0));
                        _slopes.AddItem(new AnomalyDetectionDataPoint(lastDataPoint.TimeStamp, 0));

                    }
                }
            }
        }

        /// <summary>
        /// Only the fitted slope is used; the intercept and the returned error value are discarded.
        /// </summary>
        private static double GetSlope(List<AnomalyDetectionDataPoint> datapoints)
        {
            double m, b;
            FindLinearLeastSquaresFitWithDates(datapoints, out m, out b);

            return m;
        }
        /// <summary>
        /// Ordinary least squares of Data on AdjustedTimeStamp. Example: points (0, 1) and (1000,
        /// 3) give n 2, Sx 1000, Sy 4, Sxy 3000, Sxx 1e6, so m = (6000 − 4000) / (2e6 − 1e6) =
        /// 0.002.
        /// </summary>
        private static object FindLinearLeastSquaresFitWithDates(List<AnomalyDetectionDataPoint> points, out double m, out double b)
        {
            double n = points.Count;
            double Sx = 0;
            double Sy = 0;
            double Sxy = 0;
            double Sxx = 0;
            Sxy = points.Select(p => p.Data * p.AdjustedTimeStamp).Sum();
            Sx = points.Select(p => p.AdjustedTimeStamp).Sum();
            Sy = points.Select(p => p.Data).Sum();
            Sxx = points.Select(p => p.AdjustedTimeStamp * p.AdjustedTimeStamp).Sum();

            double nSxx = n * Sxx;
            double SxSx = Sx * Sx;
            // An empty list or all-zero times give m and b of 0; equal nonzero terms mean every
            // point has the same time and a zero denominator, so an exception is thrown.
            if (nSxx == 0 && SxSx == 0)
            {
                m = 0;
                b = 0;
            }
            else
            {
                if (nSxx == SxSx)
                {
                    throw new Exception("Unexpected error in slope computation");
                }

                m = ((n * Sxy - Sx * Sy) / (n * Sxx - Sx * Sx));

                // The intercept uses the same sums, written with the denominator negated.
                b = (Sxy * Sx - Sy * Sxx) / (Sx * Sx - n * Sxx);
            }
            return Math.Sqrt(ErrorSquaredWithDate(points, m, b));
        }
        /// <summary>
        /// Sums squared residuals of Data against the line evaluated at StatTimeStamp.
        /// </summary>
        private static double ErrorSquaredWithDate(List<AnomalyDetectionDataPoint> points, double m, double b)
        {
            double error = 0;
            foreach (var point in points)
            {
                double diff = point.Data - ((m * point.StatTimeStamp) + b);
                error += diff * diff;
            }

            return error;
        }
    }

    /// <summary>
    /// Fixed-capacity list that evicts the oldest items first; Items exposes the live list, so
    /// direct edits to it bypass the cap.
    /// </summary>
    public class ManagedList<T>
    {
        List<T> _list = new List<T>();

        public ManagedList()
        {
            MaxSize = 50;
        }

        public ManagedList(int maxSize)
        {
            MaxSize = maxSize;
        }

        public void AddItem(T item)
        {
            // The while loop also trims surplus left after MaxSize was lowered, so one add can
            // remove several items.
            if (_list.Count >= MaxSize)
            {
                while (_list.Count >= MaxSize)
                {
                    _list.RemoveAt(0);
                }
            }

            _list.Add(item);
        }

        public List<T> Items { get { return _list; } }

        public int MaxSize { get; set; }
    }

}
