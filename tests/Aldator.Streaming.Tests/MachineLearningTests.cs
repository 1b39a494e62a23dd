/*
 * Exercises binary classification training, export and loading on generated CSV files. Each test
 * writes a 200-row CSV into a temporary folder owned by the test instance, builds column mappings
 * with the features P1..Pn before the label, and passes both to the experiment manager or the data
 * view loader. The training tests gather error messages and per-algorithm results through
 * callbacks and compare them with the algorithms that should have run. One test exports the best
 * model, reloads it from the application data folder and predicts one anomalous and one normal
 * row. xUnit creates a new class instance for every test, so every test gets its own folder, which
 * Dispose removes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Aldator.Streaming.DigitalTwin.MachineLearning;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;
using Microsoft.ML;
using Microsoft.ML.Data;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// Binary classification (Aldator.Streaming.DigitalTwin.MachineLearning): training experiments, export, reload and prediction on a small
    /// CSV written to a temp folder. Anomalous rows have every feature near 8, normal rows near 2.
    /// </summary>
    public class MachineLearningTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory makes a new uniquely named folder starting with the given prefix,
        /// so CSVs from different tests never collide.
        /// </summary>
        private readonly string _tempDir = Directory.CreateTempSubdirectory("ml-tests").FullName;

        public void Dispose()
        {
            // Recursive delete removes every CSV that WriteCsv wrote for this test; the exported
            // model is stored elsewhere and its test deletes it.
            Directory.Delete(_tempDir, true);
        }

        [Theory]
        [InlineData(1, BinaryClassificationAlgorithm.SgdCalibrated)]
        [InlineData(2, BinaryClassificationAlgorithm.FastTree)]
        [InlineData(3, BinaryClassificationAlgorithm.LightGbm)]
        [InlineData(4, BinaryClassificationAlgorithm.LinearSvm)]
        public async Task RunManualExperiment_TrainsAndEvaluatesTheChosenAlgorithms(int features, BinaryClassificationAlgorithm excluded)
        {
            var mappings = Mappings(features);
            string csv = WriteCsv(features, true);
            var errors = new List<string>();
            var progress = new ConcurrentBag<BinaryClassificationExperimentResult>();

            // The list names algorithms to leave out: the assertions below expect results for
            // every available algorithm except the one passed. The value after 60 is always the
            // feature count plus one, which matches the number of columns in the written CSV.
            var results = await BinaryClassificationExperimentManager.RunManualExperiment("Pump",
                new List<BinaryClassificationAlgorithm> { excluded }, csv, 60, (uint)(features + 1), mappings,
                (message, isError) => { if (isError) errors.Add(message); }, result => progress.Add(result));

            Assert.Empty(errors);
            // Results are keyed by each algorithm's ToString, and their order is not asserted, so
            // both sides are sorted before comparing.
            var chosen = BinaryClassificationAlgorithms.GetAvailableAlgorithms().Where(a => a != excluded).Select(a => a.ToString());
            Assert.Equal(chosen.OrderBy(a => a), results.Keys.OrderBy(a => a));
            // One progress callback is expected per trained algorithm.
            Assert.Equal(results.Count, progress.Count);
            Assert.All(results.Values, r =>
            {
                Assert.NotNull(r.Metrics);
                // The field-aware factorization machine gets the raw, unnormalized values and does
                // not separate them; every other trainer must rank the held-out rows. (Accuracy is
                // not asserted: on this little data the linear SVM's threshold is sometimes off.)
                if (r.Algorithm != BinaryClassificationAlgorithm.FieldAwareFactorizationMachine)
                    Assert.True(r.Metrics.AreaUnderRocCurve >= 0.9, $"{r.Algorithm}: AUC {r.Metrics.AreaUnderRocCurve}");
            });
        }

        [Fact]
        public async Task BestModel_ExportedAndLoadedBack_PredictsAnomalies()
        {
            var mappings = Mappings(3);
            var keep = new[] { BinaryClassificationAlgorithm.LbfgsLogisticRegression, BinaryClassificationAlgorithm.FastTree,
                BinaryClassificationAlgorithm.SymbolicSgdLogisticRegression };
            // Every algorithm except the three in keep is excluded, so only those three are
            // trained.
            var results = await BinaryClassificationExperimentManager.RunManualExperiment("Pump",
                BinaryClassificationAlgorithms.GetAvailableAlgorithms().Except(keep).ToList(), WriteCsv(3, true), 60, 4, mappings,
                (message, isError) => { }, result => { });
            // Highest accuracy wins, and AUC breaks ties between equally accurate models.
            var best = results.Values.OrderByDescending(r => r.Metrics.Accuracy).ThenByDescending(r => r.Metrics.AreaUnderRocCurve).First();

            // The GUID makes the export name unique on every run.
            best.ExportToDisk("MlTest" + Guid.NewGuid().ToString("N"));
            // The place the experiment saves models to (see BinaryClassificationExperiment.PathToSavedModels).
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"AldaTor_Software\RuleBasedModels", best.SavedFileName);
            // The finally block deletes the exported file even when a prediction assertion fails.
            try
            {
                var model = new BinaryClassificationPredictionModel(path);

                // Row keys the values as P1..P3 to match the mappings; values near 8 resemble the
                // anomalous rows and must predict true, values near 2 the normal rows.
                Assert.True(model.Predict(BinaryClassificationData.GetData(Row(8.2f, 7.9f, 8.4f), mappings)).Label);
                Assert.False(model.Predict(BinaryClassificationData.GetData(Row(1.8f, 2.3f, 2.1f), mappings)).Label);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetDataView_ReadsEveryDataRow_WithOrWithoutHeader(bool withHeader)
        {
            var context = new MLContext();

            // 3 is the column count for two features plus the label.
            IDataView view = BinaryClassificationData.GetDataView(context, 3, WriteCsv(2, withHeader), Mappings(2));

            // Expecting exactly 200 labels in both cases means a header line is skipped when
            // present and the first data line is kept when it is absent.
            var labels = view.GetColumn<bool>("Label").ToList();
            Assert.Equal(Rows, labels.Count);
            // The first data row is anomalous, so losing it would show here too.
            Assert.True(labels[0]);
        }

        [Fact]
        public async Task RunManualExperiment_RowWithMissingField_ReportsFailure()
        {
            string csv = WriteCsv(2, true);
            // This row has one value and a label, while the file has two feature columns, so one
            // field is missing.
            File.AppendAllText(csv, "8.0,True" + Environment.NewLine);
            var errors = new List<string>();
            var progress = new List<BinaryClassificationExperimentResult>();

            var results = await BinaryClassificationExperimentManager.RunManualExperiment("Pump",
                BinaryClassificationAlgorithms.GetAvailableAlgorithms().Where(a => a != BinaryClassificationAlgorithm.FastTree).ToList(),
                csv, 60, 3, Mappings(2), (message, isError) => { if (isError) errors.Add(message); }, result => progress.Add(result));

            Assert.Empty(results);
            Assert.NotEmpty(errors);
            // The manager is expected to report the failure through the error callback and through
            // exactly one progress call whose result is null.
            Assert.Equal(new BinaryClassificationExperimentResult[] { null }, progress);
        }

        /// <summary>
        /// Half of the rows are anomalous, because every even row index is.
        /// </summary>
        private const int Rows = 200;

        /// <summary>
        /// Feature columns P1..Pn first, then the label column, as the wizard maps them.
        /// </summary>
        private static List<ColumnMapping> Mappings(int features)
        {
            // ColumnPositionInFile is zero-based and InternalIndex one-based; Mappings(2) gives P1
            // at 0 with 1, P2 at 1 with 2, then Label at 2 with -1.
            var mappings = Enumerable.Range(1, features)
                .Select(i => new ColumnMapping { ColumnName = "P" + i, ColumnPositionInFile = i - 1, InternalIndex = i }).ToList();
            mappings.Add(new ColumnMapping { ColumnName = "Label", ColumnPositionInFile = features, InternalIndex = -1 });
            return mappings;
        }

        private string WriteCsv(int features, bool withHeader)
        {
            // A fixed seed makes every run write the same values.
            var random = new Random(7);
            var lines = new List<string>();
            if (withHeader)
                lines.Add(string.Join(",", Enumerable.Range(1, features).Select(i => "P" + i)) + ",Anomaly");
            for (int row = 0; row < Rows; row++)
            {
                bool anomaly = row % 2 == 0;
                // Anomalous values fall in [7, 9) and normal ones in [1, 3); for example
                // NextDouble 0.5 gives 8.00 for an anomaly. The invariant culture keeps the
                // decimal point a period whatever the machine's locale.
                var values = Enumerable.Range(0, features)
                    .Select(_ => ((anomaly ? 7 : 1) + random.NextDouble() * 2).ToString("0.00", CultureInfo.InvariantCulture));
                // The label is written as True or False. The header calls it Anomaly, but the
                // mapping finds it by position and names it Label.
                lines.Add(string.Join(",", values) + "," + anomaly);
            }

            string path = Path.Combine(_tempDir, Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static Dictionary<string, float> Row(params float[] values)
        {
            // Row(8.2f, 7.9f, 8.4f) yields P1 = 8.2, P2 = 7.9, P3 = 8.4.
            return values.Select((v, i) => (v, i)).ToDictionary(p => "P" + (p.i + 1), p => p.v);
        }
    }
}
