/*
 * TryToInt gives the parsed int or null, so "12" gives 12 while "abc" and null both give null.
 */
namespace BelbeDex
{
	static class Extensions
	{
		public static int? TryToInt(this string value)
		{
			int result;
			if (int.TryParse(value, out result))
				return result;

			return null;
		}
	}
}
