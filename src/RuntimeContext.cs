namespace YATS
{
	using System.Collections;
	using System.Collections.Specialized;

	/// <summary>
	/// Values that describe what the program is doing; the YATS appender adds them to every
	/// message logged while the context is current.
	/// </summary>
	public class RuntimeContext
	{
		private IDictionary m_Elements = new ListDictionary();

		/// <summary>
		/// The context values, kept in the order in which they were added.
		/// </summary>
		public IDictionary Elements
		{
			get { return m_Elements; }
		}
	}
}
