using System.Windows.Controls;
using System.Windows.Documents;

namespace ServerManager
{
    /// <summary>Positions in a RichTextBox's document as offsets from its start (the SSH console's input area).</summary>
    public static class RichTextBoxExtensions
    {
        /// <summary>The end of the document, where output is appended.</summary>
        public static TextPointer GetEndPointer(this RichTextBox rtb)
        {
            return rtb.Document.ContentEnd;
        }

        /// <summary>The position at the offset from the start of the document.</summary>
        public static TextPointer GetPointerAt(this RichTextBox rtb, int offset)
        {
            return rtb.Document.ContentStart.GetPositionAtOffset(offset);
        }

        /// <summary>The caret's offset from the start of the document.</summary>
        public static int GetCaretPosition(this RichTextBox rtb)
        {
            return rtb.Document.ContentStart.GetOffsetToPosition(rtb.CaretPosition);
        }

        public static void SetCaretToEnd(this RichTextBox rtb)
        {
            rtb.CaretPosition = rtb.Document.ContentEnd;
        }
    }
}
