/*
 * Wraps a reference that may be absent: HasValue tests for null, Value throws when absent, and any
 * T, null included, converts implicitly.
 */
using System;

namespace WelmeVio.Functional
{
	/// <summary>A value or nothing; null converts to nothing.</summary>
	public struct Maybe<T> where T : class
	{
		/// <summary>
		/// The default struct, whose value is null.
		/// </summary>
		public static readonly Maybe<T> Nothing = new Maybe<T>();

		private T value;

		private Maybe(T value)
		{
			this.value = value;
		}

		public bool HasValue
		{
			get { return value != null; }
		}

		public T Value
		{
			get
			{
				if (value == null)
					throw new InvalidOperationException("There is no value.");
				return value;
			}
		}

		public static implicit operator Maybe<T>(T value)
		{
			return new Maybe<T>(value);
		}
	}
}
