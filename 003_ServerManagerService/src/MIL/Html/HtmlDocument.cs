using System.Text;

namespace MIL.Html
{
	/// <summary>
	/// Attribute of HTML element
	/// </summary>
	public class HtmlAttribute
	{
		protected string mName;
		protected string mValue;

		/// <summary>
		/// Create attribute.
		/// </summary>
		public HtmlAttribute()
		{
			mName = "Unnamed";
			mValue = string.Empty;
		}

		/// <summary>
		/// Create attribute
		/// </summary>
		/// <param name="name">Name of attribute</param>
		/// <param name="value">Value of attribute</param>
		public HtmlAttribute(string name, string value)
		{
			mName = name;
			mValue = value;
		}

		/// <summary>
		/// Get/set name of attribute
		/// </summary>
		public string Name
		{
			get { return mName; }
			set { mName = value; }
		}

		/// <summary>
		/// Get/set value of attribute
		/// </summary>
		public string Value
		{
			get { return mValue; }
			set { mValue = value; }
		}

		/// <summary>
		/// Get the raw name and value for this Attribute
		/// </summary>
		public override string ToString()
		{
			// A null value renders as the bare name, such as a flag attribute. An empty string
			// still renders name="".
			if (mValue == null) return mName;

			return mName + "=\"" + mValue + "\"";
		}

		/// <summary>
		/// Get HTML version of attribute.
		/// </summary>
		public string HTML
		{
			get
			{
				if (mValue == null) return mName;

				// Unlike ToString, the value is HTML-encoded here.
				return mName + "=\"" + HtmlEncoder.EncodeValue(mValue) + "\"";
			}
		}

		/// <summary>
		/// Get XHTML version of attribute.
		/// </summary>
		public string XHTML
		{
			get
			{
				if (mValue == null) return mName.ToLower();

				return mName.ToLower() + "=\"" + HtmlEncoder.EncodeValue(mValue) + "\"";
			}
		}
	}

	/// <summary>
	/// Provides the root class of the HTML4 parser library.
	/// </summary>
	public class HtmlDocument
	{
		public const string DocTypeXHTML = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">";

		/// <summary>
		/// Starts as an empty collection with no parent element. The constructor replaces it with
		/// the parser's output.
		/// </summary>
		public HtmlNodeCollection Nodes
		{
			get;
			private set;
		} = new HtmlNodeCollection((HtmlElement)null);

		internal HtmlDocument(string html, bool wantSpaces)
		{
			// wantSpaces false makes the parser drop whitespace-only text between elements.
			var parser = new HtmlParser
			{
				RemoveEmptyElementText = wantSpaces == false
			};

			// Parse the HTML into the document nodes
			this.Nodes = parser.Parse(html);
		}

		/// <summary>
		/// Creates a new instance of HtmlDocument using the provided <paramref name="html"/>. Remove
		/// empty text nodes between elements
		/// </summary>
		/// <param name="html">HTML to parse.</param>
		public static HtmlDocument Create(string html)
		{
			return new HtmlDocument(html, wantSpaces: false);
		}

		/// <summary>
		/// Creates a new instance of HtmlDocument using the provided <paramref name="html"/>.
		/// </summary>
		/// <param name="html">HTML to parse.</param>
		/// <param name="wantSpaces">If false, empty text nodes between elements will be removed.</param>
		public static HtmlDocument Create(string html, bool wantSpaces)
		{
			return new HtmlDocument(html, wantSpaces);
		}

		/// <summary>
		/// Get the HTML version of the document.
		/// </summary>
		public string HTML
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				foreach (var item in this.Nodes)
				{
					sb.Append(item.HTML);
				}

				return sb.ToString();
			}
		}

		/// <summary>
		/// Get the XHTML version of the document.
		/// </summary>
		public string XHTML
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				// Only the XHTML output carries a doctype line. HTML output has none.
				sb.AppendLine(DocTypeXHTML);

				foreach (var item in this.Nodes)
				{
					sb.Append(item.XHTML);
				}

				return sb.ToString();
			}
		}
	}
}
