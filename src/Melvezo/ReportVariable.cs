using System;
using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// Base data structure of the Report variable
	/// </summary>
	public class ReportVariable<T>
	{
		public T RawValue;

		public bool Dirty;
		/// <summary>
		/// New variables start dirty, so the first report always includes them.
		/// </summary>
		public ReportVariable()
		{
			RawValue = default( T );
			Dirty = true;
		}

		public ReportVariable( T value )
		{
			RawValue = value;
			Dirty = true;
		}

		public T Value
		{
			get { return RawValue; }
			set
			{
				// Assigning an equal value leaves Dirty unchanged; use Set to force a report.
				if( object.Equals( RawValue, value ) ) return;

				Dirty = true;
				RawValue = value;
			}
		}

		/// <summary>
		/// Marks dirty even when the value is unchanged.
		/// </summary>
		public void Set( T value )
		{
			RawValue = value;
			Dirty = true;
		}

		/// <summary>
		/// Convert concretized structure to RawValue.
		/// </summary>
		public static implicit operator T( ReportVariable<T> v )
		{
			return v.RawValue;
		}
	}
}
