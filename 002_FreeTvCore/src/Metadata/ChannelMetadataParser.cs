using System.Text.RegularExpressions;

namespace FreeTv.Core.Metadata
{
	public sealed partial class ChannelMetadataParser
	{
		/// <summary>
		/// Matches a bracket and everything up to the first closing bracket, so nested brackets
		/// leave a stray closing bracket behind.
		/// </summary>
		[GeneratedRegex("\\[[^\\]]*\\]", RegexOptions.None, 1000)]
		private static partial Regex BracketedTextRegex();

		[GeneratedRegex("[^\\p{L}\\p{N}]", RegexOptions.None, 1000)]
		private static partial Regex NonAlphanumericRegex();

		/// <summary>
		/// Whole-word match only, so "hdtv" or "channels" are left as they are.
		/// </summary>
		[GeneratedRegex("\\b(hd|fhd|uhd|sd|4k|tv|channel)\\b", RegexOptions.ExplicitCapture, 1000)]
		private static partial Regex QualityTagRegex();

		[GeneratedRegex("[A-Za-z0-9]+", RegexOptions.None, 1000)]
		private static partial Regex AlphanumericWordRegex();
	}

}
