/*
 * Wraps literal text as an HTML node and encodes it for output, unless the parent node turns
 * escaping off.
 */
namespace MIL.Html
{
	public class HtmlText : HtmlNode
	{
		protected string mText;

		public HtmlText(string text)
		{
			mText = text;
		}

		public string Text
		{
			get { return mText; }
			set { mText = value; }
		}

		public override string ToString()
		{
			return this.Text;
		}

		internal bool NoEscaping
		{
			get
			{
				if (mParent == null)
					return false;
				return mParent.NoEscaping;
			}
		}

		public override string HTML
		{
			get
			{
				// Only the HTML form follows the parent's setting; the XHTML form below encodes
				// the text every time.
				if (NoEscaping)
					return Text;
				return HtmlEncoder.EncodeValue(Text);
			}
		}

		public override string XHTML
		{
			get
			{
				return HtmlEncoder.EncodeValue(Text);
			}
		}
	}
}
