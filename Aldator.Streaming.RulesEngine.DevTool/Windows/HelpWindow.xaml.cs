/*
 * Builds a help dialog at runtime from a title, an optional subtitle and a sequence of paragraphs,
 * turning each paragraph into TextBlocks stacked in StackPanel and ending with an OK button that
 * closes the window. Every constructor calls InitializeComponent first, so the named XAML elements
 * exist before Initialize fills them.
 */
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Shows only what the XAML defines; no paragraphs or OK button are added here.
        /// </summary>
        public HelpWindow()
        {
            InitializeComponent();
        }

        public HelpWindow(double height, double width, string title, string subtitle, IEnumerable<TextParagraph> paragraphs)
        {
            InitializeComponent();
            // Set after InitializeComponent, so these values override any size given in the XAML.
            Height = height;
            Width = width;
            Initialize(title, subtitle, paragraphs);
        }

        public HelpWindow(string title, string subtitle, IEnumerable<TextParagraph> paragraphs)
        {
            InitializeComponent();
            Initialize(title, subtitle, paragraphs);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// New elements are appended after whatever the XAML already placed in StackPanel.
        /// </summary>
        private void Initialize(string title, string subtitle, IEnumerable<TextParagraph> paragraphs)
        {
            MainTitle.Text = title;
            if (string.IsNullOrEmpty(subtitle))
            {
                Subtitle.Visibility = Visibility.Collapsed;
            }
            else
            {
                Subtitle.Text = subtitle;
                Subtitle.Visibility = Visibility.Visible;
            }

            foreach (TextParagraph paragraph in paragraphs)
            {
                // The first line of a paragraph gets a top margin of 20 unless a title precedes
                // it; then the title carries the 20 and the first line gets 0. Later lines always
                // get 0.
                double margin = 20;
                if (!string.IsNullOrEmpty(paragraph.Title))
                {
                    TextBlock titleTextBlock = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = paragraph.Title,
                        Margin = new Thickness(0, 20, 0, 0),
                        FontSize = 15,
                    };
                    StackPanel.Children.Add(titleTextBlock);
                    margin = 0;
                }

                // StringSplitOptions.None keeps empty entries and the match is case-sensitive, so
                // "a<BR><BR>b" yields "a", "" and "b", and the empty string becomes a blank
                // TextBlock.
                string[] lines = paragraph.Text.Split(new[] { "<BR>" }, System.StringSplitOptions.None);
                for (int i = 0; i < lines.Length; i++)
                {
                    double localMargin = (i == 0) ? margin : 0;
                    TextBlock lineTextBlock = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = lines[i],
                        Margin = new Thickness(0, localMargin, 0, 0),
                        FontSize = 12,
                    };

                    // Code styling is applied per line, so each line gets its own padded
                    // background block.
                    if (paragraph.Style == TextStyle.Code)
                    {
                        lineTextBlock.FontFamily = new FontFamily("Courier New");
                        lineTextBlock.Background = Brushes.LightBlue;
                        lineTextBlock.Padding = new Thickness(3);
                    }

                    StackPanel.Children.Add(lineTextBlock);
                }
            }

            // add OK button
            Button okButton = new Button();
            // FindResource throws if the key is not found, and the as cast yields null if the
            // resource is not a Style.
            okButton.Style = this.FindResource("AldatorButtonStyle") as Style;
            okButton.Content = "OK";
            okButton.Width = 80;
            okButton.Height = 25;
            okButton.Click += Button_Click;
            okButton.Margin = new Thickness(0, 40, 0, 0);
            okButton.HorizontalAlignment = HorizontalAlignment.Right;
            StackPanel.Children.Add(okButton);
        }
    }
}
