/*
 * Holds a minimum and a maximum of a value type. Membership is tested by Utility.IsBetweenRange,
 * reached through reflection on each Contains call.
 */
namespace Utilities
{
	public sealed class Range<T> where T : struct
	{
		public Range(T min, T max)
		{
			Min = min;
			Max = max;
		}

		public T Min { get; set; }

		public T Max { get; set; }

		public bool Contains(T value, bool doesIncludeBoundaries = true)
		{
			// T is constrained only to struct here, while IsBetweenRange also requires
			// IComparable<T> and IConvertible. MakeGenericMethod therefore throws
			// ArgumentException for a T lacking those interfaces.
			var method = typeof(Utility).GetMethod("IsBetweenRange").MakeGenericMethod(typeof(T));
			return (bool)method.Invoke(null, new object[]{ value, Min, Max, doesIncludeBoundaries });
		}

		public override string ToString()
		{
			return string.Format("{0},{1}", Min, Max);			
		}
	}
}
