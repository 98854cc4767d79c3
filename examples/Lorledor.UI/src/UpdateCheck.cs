namespace Lorledor.UI.Example;

/// <summary>
/// Check for updates, on every page as the programs have it: StratumUpdate reads TimeLog's feed from
/// StratumUpdate.Site (STRATUM_UPDATE_SITE points it at stubs/UpdateSite).
/// </summary>
internal sealed partial class ExampleForm
{
    private void AddUpdateGroup(StratumRibbonPage page)
    {
        var update = page.AddGroup("TimeLog").AddButton("Check for updates", (_, _) => StratumUpdate.CheckInteractiveAsync(this, "TimeLog", "TimeLog"), large: true);
        update.ImageName = "download";
        update.ToolTip = $"TimeLog {StratumUpdate.Current()}: see whether a newer version is on {StratumUpdate.Site}, and install it";
    }
}
