using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for CreateInstance.xaml
    /// </summary>
    public partial class CreateInstance : Window
    {
        /// <summary>
        /// Creates a window that prompts the user for input to create a new model instance
        /// using a model. The model itself defines the required input properties
        /// </summary>
        /// <param name="model">Model that defines the instance properties</param>
        /// <param name="dataContext">Context to track property changes</param>
        public CreateInstance(RulesEngineModel model, TreeDataContext dataContext)
        {
            InitializeComponent();

            List<ModelProperty> properties = new List<ModelProperty>();
            Dictionary<string, string> initialValues = new Dictionary<string, string>();

            // A "Model" row is always placed first, holding the model name; a model property also
            // called "Model" is skipped below so the row is never duplicated.
            properties.Add(new ModelProperty { Name = "Model", Type = ModelPropertyType.String });

            foreach (ModelProperty p in model.InstanceProperties)
            {
                if(p.Name != "Model")
                {
                    properties.Add(p);
                }

                // The initial value is still recorded for a property named "Model", so a model can
                // preset the value of that first row.
                if (p.InitialValue != null)
                {
                    initialValues[p.Name] = p.InitialValue.ToString();
                }
            }

            // The height grows 25 per property row over a fixed 270 for chrome and buttons, capped
            // at 800; e.g. 4 properties give 370, 22 or more give 800 and rely on the scroll
            // viewer.
            this.Height = Math.Min((25 * properties.Count) + 270, 800);

            UIHelpers.PopulateGridWithMessageProperties(NewInstanceTableGrid, model.ModelName, properties, initialValues, dataContext, 0, true, true);
        }

        /// <summary>
        /// Overrides the default WPF method to show a dialog. This passes out a map of property names
        /// that was entered in the dialog.
        /// </summary>
        public bool? ShowDialog(out Dictionary<string, ModelPropertyObject> result)
        {
            bool? dialogResult = this.ShowDialog();

            // Callers get null, not an empty map, when the dialog is cancelled or closed, so they
            // must check the returned value before using the result.
            result = null;

            // When true, the user confirmed the creation of the instance
            if (dialogResult == true)
            {
                // The grid is read only after the window has closed, so the values still come from
                // the controls built in the constructor.
                result = UIHelpers.GetPropertiesFromGrid(NewInstanceTableGrid);
            }

            return dialogResult;
        }

        private void CreateInstanceButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
