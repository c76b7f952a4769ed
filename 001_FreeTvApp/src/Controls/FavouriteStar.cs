/*
 * Shows and switches whether one channel is a favourite, reading the shared static User. While
 * loaded, a star listens to User's PersonalChanged, so every star redraws when any favourite
 * changes; it also redraws when Channel changes. A click fires SetFavouriteAsync without awaiting
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using FreeTv.App.ViewModels;
using FreeTv.Core.Data;

namespace FreeTv.App.Controls;

internal sealed class FavouriteStar : Button
{
	public FavouriteStar()
	{
		Focusable = false;
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		Refresh();
	}

	/// <summary>
	/// The viewer's data that every star reads and changes.
	/// </summary>
	public static UserState? User { get; set; }

	public static bool IsFavouriteChannel(CatalogChannel channel) => User?.IsFavourite(channel.Id) == true;

	/// <summary>
	/// Switch a channel's favourite state, as a star's own click does. Does nothing before the viewer's
	/// data has loaded.
	/// </summary>
	public static void Toggle(CatalogChannel channel)
	{
		// Before the viewer's data loads, every channel reads as not a favourite, so toggling then
		// would wrongly add it.
		if (User is not { IsLoaded: true } user)
			return;
		// The task is discarded; the star updates through PersonalChanged, which fires on the
		// change and again if a failed save undoes it.
		_ = user.SetFavouriteAsync(channel.Id, !user.IsFavourite(channel.Id));
	}

	protected override void OnClick()
	{
		if (Channel is { } channel)
			Toggle(channel);
	}

	private void User_PersonalChanged(object? sender, EventArgs e) => Refresh();

	public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(nameof(Channel), typeof(CatalogChannel), typeof(FavouriteStar), new PropertyMetadata(propertyChangedCallback: static (d, _) => ((FavouriteStar)d).Refresh()));

	private static readonly DependencyPropertyKey IsFavouritePropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsFavourite), typeof(bool), typeof(FavouriteStar), new PropertyMetadata(false));

	public static readonly DependencyProperty IsFavouriteProperty = IsFavouritePropertyKey.DependencyProperty;

	public CatalogChannel? Channel
	{
		get => (CatalogChannel?)GetValue(ChannelProperty);
		set => SetValue(ChannelProperty, value);
	}

	public bool IsFavourite => (bool)GetValue(IsFavouriteProperty);

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		if (User is { } user)
		{
			// Removing first keeps a star that loads again from subscribing twice.
			user.PersonalChanged -= User_PersonalChanged;
			user.PersonalChanged += User_PersonalChanged;
		}

		Refresh();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		if (User is not { } user)
			return;
		// The static User's event would otherwise keep referencing stars no longer shown.
		user.PersonalChanged -= User_PersonalChanged;
	}

	private void Refresh()
	{
		bool favourite = Channel is { } channel && IsFavouriteChannel(channel);
		SetValue(IsFavouritePropertyKey, favourite);
		Content = favourite ? "★" : "☆";
		ToolTip = favourite ? "Remove from favourites" : "Add to favourites";
	}
}
