// Stand-in for the store of the code's hidden strings: it decodes nothing and returns each key's digits.
using System.Globalization;
#pragma warning disable CS8981 // the name is the one the code calls

internal static class ak
{
	internal static string jp(int n) { return n.ToString(CultureInfo.InvariantCulture); }
}
