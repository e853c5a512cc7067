namespace YATS
{
	using System;

	/// <summary>
	/// Makes a context the current one on this thread until the scope is disposed; scopes nest,
	/// and Dispose gives back the context that was current before.
	/// </summary>
	public class RuntimeContextScope<T> : IDisposable where T : class
	{
		[ThreadStatic]
		private static T m_Current;

		private T m_Previous;

		public RuntimeContextScope(T context)
		{
			m_Previous = m_Current;
			m_Current = context;
		}

		/// <summary>
		/// The context of the innermost open scope on this thread, or null outside any scope.
		/// </summary>
		public static T Current
		{
			get { return m_Current; }
		}

		public void Dispose()
		{
			m_Current = m_Previous;
		}
	}
}
