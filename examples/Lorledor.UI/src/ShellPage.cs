using Lorledor.UI.Shell;

namespace Lorledor.UI.Example;

/// <summary>
/// The shell page: history bar, address bar and search box over a folder tree, a drive list and the
/// file list, kept in step by a StratumShellConnector; a path edit at the bottom. It opens in the
/// user's profile folder.
/// </summary>
internal sealed partial class ExampleForm
{
    private void BuildShell(StratumRibbonPage page)
    {
        var area = Holder(page);
        var bar = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(4) };
        var history = new StratumShellHistoryBar { Dock = DockStyle.Left };
        var address = new StratumShellAddressBar { Dock = DockStyle.Fill };
        var search = new StratumShellSearchBox { Dock = DockStyle.Right, Width = 220 };
        bar.Controls.AddRange([address, search, history]);

        var left = new Panel { Dock = DockStyle.Left, Width = 280 };
        var tree = new StratumShellTree { Dock = DockStyle.Fill };
        var drives = new StratumShellDriveList { Dock = DockStyle.Bottom, Height = 150 };
        left.Controls.AddRange([tree, drives]);

        var list = new StratumShellList { Dock = DockStyle.Fill };
        var pathEdit = new StratumShellPathEdit { Dock = DockStyle.Bottom };
        pathEdit.PathChanged += (_, _) => Say(pathEdit.PathExists ? "The path exists." : "No such folder.");

        area.Controls.AddRange([list, left, bar, pathEdit]);
        var connector = new StratumShellConnector { Tree = tree, List = list, AddressBar = address, HistoryBar = history, DriveList = drives, SearchBox = search };
        list.FolderChanged += (_, _) => pathEdit.Path = list.Folder?.FileSystemPath ?? string.Empty;
        if (StratumShellItem.Known(StratumShellFolder.UserFolder) is { } home)
            connector.Navigate(home);
    }
}
