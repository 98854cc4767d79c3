namespace Lorledor.UI;

// INTERIM, until the shell controls build (issue 12): the members of StratumPdfFilesPanel that
// StratumPdfForm uses, so the form builds. Removed when StratumPdfFilesPanel.cs comes in.
public class StratumPdfFilesPanel : StratumPdfPanelBase
{
	public event EventHandler<StratumPdfFileEventArgs>? FileChosen;
	public event EventHandler? CountChanged;
	public (string? Folder, int _) List => (null, 0);
	public int FileCount => 0;
	protected override void Bind(StratumPdf pdf) { }
	protected override void Unbind(StratumPdf pdf) { }
	protected override void Reload() { }
}
