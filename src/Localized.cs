/// <summary>
/// Returns the given text unchanged; no translation lookup happens.
/// </summary>
class Localized
{
	public static string String(string str)
	{
		return str;
	}
}
