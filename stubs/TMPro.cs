// Stand-in for TextMesh Pro (TMPro), the game's text UI: only the input field's line types, which
// a Risk of Options text field is configured with.
namespace TMPro
{
    public class TMP_InputField
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }
    }
}
