/*
 * Holds a titled block of text tagged with a Normal or Code style.
 */
namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{
    public enum TextStyle
    {
        Normal,
        Code
    }

    public class TextParagraph
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public TextStyle Style { get; set; }
    }
}
