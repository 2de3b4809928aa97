/*
 * Checks WildcardMatchHelper.IsMatch on inline cases where * stands for any run of characters and
 * the pieces between stars must appear in order, anchored at both ends.
 */
using DalbeNia.Booru.Helpers;
using Xunit;

namespace BooruNav.Tests;

/// <summary>The wildcard rule that the super-safe filter's tag lists rest on.</summary>
public class WildcardMatchTests
{
	/// <summary>
	/// "e*c" fails because the text does not start with "e", and empty text fails even against a
	/// lone star.
	/// </summary>
	[Theory]
	[InlineData("cat_ears", "cat_ears", true)]
	[InlineData("cat_ears", "cat", false)]
	[InlineData("cat_ears", "cat*", true)]
	[InlineData("cat_ears", "*ears", true)]
	[InlineData("cat_ears", "*t_e*", true)]
	[InlineData("cat_ears", "c*e*s", true)]
	[InlineData("cat_ears", "e*c", false)]
	[InlineData("cat_ears", "*", true)]
	[InlineData("", "*", false)]
	public void MatchesAnchoredPiecesInOrder(string text, string filter, bool expected)
	{
		Assert.Equal(expected, WildcardMatchHelper.IsMatch(text, filter));
	}
}
