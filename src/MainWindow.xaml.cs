/*
 * Hosts the start screen and, after the tile is clicked, one WfsView measurement in Host. Back
 * disposes that view and returns to the tiles. Every label is set in ApplyLang, which runs at
 * start and again on each Loc.Changed, so switching language relabels the open window.
 */
using System;
using System.Windows;
using TalriNor.Views;

namespace TalriNor;

public partial class MainWindow : Window
{
	WfsView? _view;

	public MainWindow()
	{
		InitializeComponent();
		Loc.Changed += ApplyLang;
		// Unhooks from the static Loc.Changed on close and disposes any measurement still open,
		// since closing the window bypasses BtnBack_Click.
		Closed += (_, _) => { Loc.Changed -= ApplyLang; _view?.Dispose(); };
		ApplyLang();
	}

	void ApplyLang()
	{
		BtnBack.Content = Loc.T("back");
		BtnReport.Content = Loc.T("sr.btn");
		BtnLic.Content = Loc.T("lic.btn");
		BtnLang.Content = Loc.Lang == "sl" ? "EN" : "SL";   // the language it switches to
		StartTitle.Text = Loc.T("start.title");
		TileWfsT.Text = Loc.T("tile.wfs.t");
		TileWfsD.Text = Loc.T("tile.wfs.d");
	}

	void TileWfs_Click(object sender, RoutedEventArgs e)
	{
		// The new view replaces the Home panel, and Back becomes the only way to return to the
		// tiles.
		_view = new WfsView();
		Host.Content = _view;
		Home.Visibility = Visibility.Collapsed;
		BtnBack.Visibility = Visibility.Visible;
	}

	/// <summary>Closes the measurement; its Dispose saves the snapshot into SessionReport.</summary>
	void BtnBack_Click(object sender, RoutedEventArgs e)
	{
		_view?.Dispose();
		_view = null;
		Host.Content = null;
		Home.Visibility = Visibility.Visible;
		BtnBack.Visibility = Visibility.Collapsed;
	}

	void BtnReport_Click(object sender, RoutedEventArgs e) => new ReportWindow { Owner = this }.ShowDialog();

	void BtnLic_Click(object sender, RoutedEventArgs e) => new LicenseWindow { Owner = this }.ShowDialog();

	/// <summary>
	/// Any language other than sl switches to sl, so the button cycles between the two.
	/// </summary>
	void BtnLang_Click(object sender, RoutedEventArgs e) => Loc.Set(Loc.Lang == "sl" ? "en" : "sl");
}
