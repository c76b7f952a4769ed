using System.Globalization;
using System.Windows.Data;
using FreeTv.Core.Browse;
using FreeTv.Core.Data;

namespace FreeTv.App.Controls;

/// <summary>
/// The text, flag and tint shown for a channel, a country or a category, picked by the converter
/// parameter, so every view puts the same words on the same thing.
/// </summary>
[ValueConversion(typeof(object), typeof(object))]
internal sealed class ChannelText : IValueConverter
{
	/// <summary>The catalogue whose country and category names are shown.</summary>
	public static Catalog Catalog { get; set; } = Catalog.Empty;

	/// <summary>
	/// The address of a country's flag image at the given width, or null without a country.
	/// "UK" is looked up as "gb".
	/// </summary>
	public static string? FlagUrl(string? country, int width) =>
		country is null
			? null
			: string.Create(CultureInfo.InvariantCulture, $"https://flagcdn.com/w{width}/{(country == "UK" ? "gb" : country.ToLowerInvariant())}.png");

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		string? part = parameter as string;
		switch (value)
		{
			case CatalogChannel channel:
				return part switch
				{
					"Sub" => channel.Categories.Count == 0
						? CountryName(channel)
						: CountryName(channel) + " · " + Catalog.CategoryName(channel.Categories[0]),
					"Meta" => Meta(channel),
					"Tooltip" => channel.Name + "\n" + Meta(channel),
					"Flag" => FlagUrl(channel.Country, 40),
					"Up" => "Previous  ·  " + CountryName(channel),
					"Down" => "Next  ·  " + CountryName(channel),
					"Last" => "Back to " + channel.Name,
					_ => null,
				};
			case CountryGroup country:
				return part switch
				{
					"Flag" => FlagUrl(country.Code, 160),
					"Count" => Count(country.Count),
					_ => null,
				};
			case CategoryGroup category:
				return part switch
				{
					"Count" => Count(category.Count),
					"Spread" => string.Create(culture, $"from {category.CountryCount:N0} countries"),
					"Tint" => Palette.Gradient(category.Id),
					_ => null,
				};
			default:
				return null;
		}
	}

	/// <summary>
	/// One-way only; a binding that writes back throws.
	/// </summary>
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		throw new NotSupportedException();

	private static string CountryName(CatalogChannel channel) =>
		channel.Country is null ? "International" : Catalog.CountryName(channel.Country);

	/// <summary>
	/// The country name comes first, then every category name, joined by " · ".
	/// </summary>
	private static string Meta(CatalogChannel channel) =>
		string.Join(" · ", channel.Categories.Select(Catalog.CategoryName).Prepend(CountryName(channel)));

	/// <summary>
	/// 1 gives "1 channel"; 2500 gives "2,500 channels", with grouping from the current culture.
	/// </summary>
	private static string Count(int count) => count == 1 ? "1 channel" : $"{count:N0} channels";
}
