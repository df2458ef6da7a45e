using System.Collections;
using System.Text;

namespace PC
{
	/// <summary>
	/// Text of a value for log messages: a collection lists its items, anything else gives its ToString.
	/// </summary>
	public static class LogExtensions
	{
		public static string Log<T>(this T value)
		{
			if (value == null)
			{
				return "null";
			}

			if (value is IEnumerable items && !(value is string))
			{
				StringBuilder builder = new StringBuilder("[");
				bool first = true;
				foreach (object item in items)
				{
					if (!first)
					{
						builder.Append(", ");
					}

					builder.Append(item == null ? "null" : item.ToString());
					first = false;
				}

				return builder.Append(']').ToString();
			}

			return value.ToString();
		}
	}
}
