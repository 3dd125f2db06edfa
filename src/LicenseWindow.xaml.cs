/*
 * Lets the user enter a licence key or code and shows whether the program is licensed. The
 * constructor fills every label from Loc and shows the machine ID read-only from License. Each
 * activation attempt reports its outcome and then refreshes the status line.
 */
using System.Windows;

namespace TalriNor;

/// <summary>Licence activation: machine ID, key or purchase code, and the licence state.</summary>
public partial class LicenseWindow : Window
{
	public LicenseWindow()
	{
		InitializeComponent();
		Title = Loc.T("lic.title");
		MidLabel.Text = Loc.T("lic.mid");
		MidBox.Text = License.MachineId();
		KeyLabel.Text = Loc.T("lic.key");
		BtnActivate.Content = Loc.T("lic.activate");
		ShowState();
	}

	void ShowState() =>
		StatusText.Text = License.IsLicensed ? Loc.T("lic.ok") + " " + License.Name : Loc.T("lic.demo");

	/// <summary>
	/// The button stays disabled while ActivateAsync is awaited, so repeated clicks cannot start
	/// overlapping attempts. A null result means success, and any other result is itself the Loc
	/// key of the error message.
	/// </summary>
	async void BtnActivate_Click(object sender, RoutedEventArgs e)
	{
		BtnActivate.IsEnabled = false;
		string? err = await License.ActivateAsync(KeyBox.Text);
		ResultText.Text = Loc.T(err ?? "lic.activated");
		BtnActivate.IsEnabled = true;
		ShowState();
	}
}
