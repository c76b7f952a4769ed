using System.Text.RegularExpressions;

namespace FreeTv.Core.Metadata
{
	public sealed partial class ChannelMetadataParser
	{
		/// <summary>
		/// A name reduced to what two spellings of one channel share: "CNN HD [Geo-blocked]" and
		/// "C.N.N." both give "cnn".
		/// </summary>
		public static string Normalize(string name)
		{
			var text = BracketedTextRegex().Replace(name, " ").ToLowerInvariant();
			// Lower case first: the quality words are matched in lower case only.
			text = QualityTagRegex().Replace(text, " ");
			return NonAlphanumericRegex().Replace(text, "");
		}

		/// <summary>
		/// The alphanumeric words of a stream address, where streaming services put a channel's own id.
		/// </summary>
		public static IEnumerable<string> UrlWords(string url) =>
			AlphanumericWordRegex().Matches(url).Select(m => m.Value);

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
