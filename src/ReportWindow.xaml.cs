/*
 * Shows which measurements the session holds, edits the customer and device fields kept in
 * SessionReport, and builds the PDF. The boxes start from SessionReport's fields and are copied
 * back when the window closes, so edits survive within the session even without a PDF.
 */
using System.Collections.Generic;
using System.Windows;

namespace TalriNor;

/// <summary>Combined report: the session's measurements, free-text fields and the PDF export.</summary>
public partial class ReportWindow : Window
{
	public ReportWindow()
	{
		InitializeComponent();
		Title = Loc.T("sr.title");
		Hint.Text = Loc.T("sr.hint");
		var done = new List<string>();
		// Each measurement already stored in SessionReport adds its tile title, and the titles are
		// listed one per line.
		if (SessionReport.Wf != null) done.Add(Loc.T("tile.wfs.t"));
		if (SessionReport.Pb != null) done.Add(Loc.T("tile.pb.t"));
		if (SessionReport.Rec != null) done.Add(Loc.T("tile.rec.t"));
		if (SessionReport.Az != null) done.Add(Loc.T("tile.az.t"));
		DoneList.Text = done.Count > 0 ? string.Join("\n", done) : Loc.T("sr.none");
		CustLabel.Text = Loc.T("sr.cust");
		DeckLabel.Text = Loc.T("sr.deck");
		SerialLabel.Text = Loc.T("sr.serial");
		DateLabel.Text = Loc.T("sr.date");
		NotesLabel.Text = Loc.T("sr.notes");
		CustBox.Text = SessionReport.Customer;
		DeckBox.Text = SessionReport.Deck;
		SerialBox.Text = SessionReport.Serial;
		DateBox.Text = SessionReport.Date;
		NotesBox.Text = SessionReport.Notes;
		BtnMake.Content = Loc.T("sr.make");
		// With no measurements there is nothing to report, so Make stays disabled.
		BtnMake.IsEnabled = done.Count > 0;
		BtnClose.Content = Loc.T("sr.close");
		Closed += (_, _) => WriteBack();
	}

	void WriteBack()
	{
		SessionReport.Customer = CustBox.Text;
		SessionReport.Deck = DeckBox.Text;
		SessionReport.Serial = SerialBox.Text;
		SessionReport.Date = DateBox.Text;
		SessionReport.Notes = NotesBox.Text;
	}

	void BtnMake_Click(object sender, RoutedEventArgs e)
	{
		// An unlicensed program only gets the limit message. The fields are still saved later, on
		// close.
		if (!License.IsLicensed) { StatusText.Text = Loc.T("lic.limit"); return; }
		WriteBack();
		// Writing back first means SessionReport holds the boxes' current text when
		// ReportPdf.Create runs. The status line then shows the value returned by Create after the
		// saved prefix.
		StatusText.Text = Loc.T("wfs.saved") + ReportPdf.Create(AppSettings.OutDir());
	}
}
