namespace Lorledor.UI.Example;

/// <summary>
/// A ribbon window with one page per family of controls. Each ribbon page shows its own area
/// below the ribbon; the ribbon's groups switch the theme and open the dialogs.
/// </summary>
internal sealed partial class ExampleForm : StratumRibbonForm
{
    private readonly Panel host = new() { Dock = DockStyle.Fill };
    private readonly Dictionary<StratumRibbonPage, Control> areas = [];
    private readonly StratumStatusPanel said;

    public ExampleForm()
    {
        Text = StratumVersion.Title("Lorledor.UI example");
        ClientSize = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(host);
        host.BringToFront();
        var status = new StratumStatusBar { Dock = DockStyle.Bottom };
        said = status.AddPanel("Ready", spring: true);
        status.AddPanel(StratumTheme.Current.Name);
        Controls.Add(status);

        BuildEditors(Area("Editors"));
        BuildLists(Area("Lists"));
        BuildViews(Area("Views"));
        BuildDocking(Area("Docking"));
        BuildGrid(Area("Grid"));
        BuildShell(Area("Shell"));
        foreach (var page in Ribbon.Pages.ToList()) AddCommonGroups(page);
        StratumTitleBarItems.Add(Ribbon, "the example", () =>
        {
            using var about = new StratumAboutDialog("Lorledor.UI example", "Shows the library's controls.", null);
            about.ShowDialog(this);
        });

        Ribbon.SelectedPageChanged += (_, _) => ShowArea();
        Ribbon.SelectedPage = Ribbon.Pages[0];
        ShowArea();
    }

    /// <summary>Selects the ribbon page called <paramref name="name"/>, if there is one.</summary>
    public void ShowPage(string? name)
    {
        var page = Ribbon.Pages.FirstOrDefault(p => string.Equals(p.Text, name, StringComparison.OrdinalIgnoreCase));
        if (page != null) Ribbon.SelectedPage = page;
        ShowArea();
    }

    /// <summary>Tells what the last control did, in the status bar.</summary>
    private void Say(string text) => said.Text = text;

    private StratumRibbonPage Area(string name)
    {
        var page = Ribbon.AddPage(name);
        var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), Visible = false, BackColor = StratumTheme.WindowBack };
        host.Controls.Add(area);
        areas[page] = area;
        return page;
    }

    private Control Holder(StratumRibbonPage page) => areas[page];

    private void ShowArea()
    {
        foreach (var (page, area) in areas) area.Visible = page == Ribbon.SelectedPage;
    }

    private void AddCommonGroups(StratumRibbonPage page)
    {
        var themes = page.AddGroup("Theme");
        foreach (var palette in new[] { StratumTheme.Light, StratumTheme.Blue, StratumTheme.Dark })
            themes.AddButton(palette.Name, (_, _) => { StratumTheme.Apply(palette); Say("Theme: " + palette.Name); }, large: true).ImageName = "theme-" + palette.Name;
        var dialogs = page.AddGroup("Dialogs");
        dialogs.AddButton("Message", (_, _) =>
        {
            var answer = StratumMessageBox.Show(this, "Save the changes to the sample?", "Example", MessageBoxButtons.YesNoCancel);
            Say("Message box: " + answer);
        }, large: true).ImageName = "message";
        dialogs.AddButton("Input", (_, _) =>
        {
            var answer = StratumInputBox.Show(this, "Your name:", "Example", "Ada");
            Say("Input box: " + (answer ?? "(cancelled)"));
        }, large: true).ImageName = "input";
    }

    /// <summary>A caption and a control beside it, one row of a page's form.</summary>
    private static void Row(Control area, ref int y, string caption, Control control)
    {
        area.Controls.Add(new StratumLabel { Text = caption, Bounds = new Rectangle(12, y + 4, 120, 20) });
        control.Location = new Point(140, y);
        if (control.Width < 220) control.Width = 220;
        area.Controls.Add(control);
        y += Math.Max(control.Height, 24) + 10;
    }

    private void BuildEditors(StratumRibbonPage page)
    {
        var area = Holder(page);
        var y = 12;
        var text = new StratumTextBox { Text = "Plain text" };
        text.TextChanged += (_, _) => Say("Text: " + text.Text);
        Row(area, ref y, "Text box", text);
        var search = new StratumButtonEdit { Button = StratumEditButton.Search, PlaceholderText = "Search..." };
        search.ButtonClick += (_, _) => Say("Search for: " + search.Text);
        Row(area, ref y, "Button edit", search);
        var combo = new StratumCombo();
        foreach (var fruit in new[] { "Apples", "Pears", "Plums", "Cherries" }) combo.AddItem(fruit, fruit);
        combo.SelectedIndex = 1;
        combo.SelectedIndexChanged += (_, _) => Say("Combo: " + combo.Text);
        Row(area, ref y, "Combo", combo);
        var date = new StratumDate { Value = new DateTime(2026, 5, 19) };
        date.ValueChanged += (_, _) => Say("Date: " + date.Value?.ToString("yyyy-MM-dd"));
        Row(area, ref y, "Date", date);
        var spin = new StratumSpin { Minimum = 0, Maximum = 40, DecimalPlaces = 1, Increment = 0.5m, Value = 7.5m };
        spin.ValueChanged += (_, _) => Say("Spin: " + spin.Value);
        Row(area, ref y, "Spin", spin);
        var colour = new StratumColorPicker { Color = Color.SteelBlue };
        colour.ColorChanged += (_, _) => Say("Colour: " + StratumColorPicker.ToHex(colour.Color));
        Row(area, ref y, "Colour", colour);
        var check = new StratumCheck { Text = "Send a copy", Checked = true, Height = 24 };
        check.CheckedChanged += (_, _) => Say("Check: " + check.Checked);
        Row(area, ref y, "Check", check);
        var radio = new StratumRadioGroup { Height = 80 };
        radio.SetItems("Day", "Week", "Month");
        radio.SelectedIndex = 1;
        radio.SelectedIndexChanged += (_, _) => Say("Radio: " + radio.SelectedIndex);
        Row(area, ref y, "Radio group", radio);
        var lookup = new StratumLookup
        {
            DataSource = new[] { new { Id = 1, Name = "Bridge survey" }, new { Id = 2, Name = "Harbour wall" }, new { Id = 3, Name = "Station roof" } },
            ValueMember = "Id", DisplayMember = "Name", Value = 2,
        };
        lookup.ValueChanged += (_, _) => Say("Lookup: " + lookup.Value);
        Row(area, ref y, "Lookup", lookup);
        var button = new StratumButton { Text = "Press me", Height = 30, Width = 120 };
        button.Click += (_, _) => Say("Button pressed");
        Row(area, ref y, "Button", button);
        var link = new StratumLink { Text = "A link", Height = 22 };
        link.Click += (_, _) => Say("Link clicked");
        Row(area, ref y, "Link", link);
    }

    private void BuildLists(StratumRibbonPage page)
    {
        var area = Holder(page);
        var list = new StratumList { CheckBoxes = true, Bounds = new Rectangle(12, 12, 240, 260) };
        foreach (var task in new[] { "Write the report", "Call the office", "Book the train", "Order paper", "Check the timesheet" }) list.Items.Add(task);
        list.SetChecked(1, true);
        list.SelectedIndexChanged += (_, _) => Say("List: " + list.SelectedItem);
        area.Controls.Add(list);

        var tree = new StratumTree { Bounds = new Rectangle(264, 12, 240, 260) };
        var projects = tree.Nodes.Add("Projects");
        projects.Nodes.Add("Bridge").Nodes.Add("Survey");
        projects.Nodes.Add("Harbour");
        tree.Nodes.Add("People").Nodes.Add("Ada");
        tree.ExpandAll();
        tree.AfterSelect += (_, e) => Say("Tree: " + e.Node.FullPath);
        area.Controls.Add(tree);

        var nav = new StratumNavBar { Bounds = new Rectangle(516, 12, 220, 260) };
        var mail = nav.AddGroup("Mail");
        mail.Add("Inbox", 12);
        mail.Add("Sent");
        var work = nav.AddGroup("Work");
        work.Add("Tasks", 3);
        work.Add("Calendar");
        nav.SelectedItem = mail.Items[0];
        nav.SelectedItemChanged += (_, _) => Say("Nav: " + nav.SelectedItem?.Text);
        area.Controls.Add(nav);

        var tabs = new StratumTabs { Bounds = new Rectangle(12, 284, 724, 200), AllowClose = true };
        foreach (var name in new[] { "Summary", "Details", "Notes" })
        {
            var tab = new StratumTabPage(name);
            tab.Controls.Add(new StratumLabel { Text = "The " + name.ToLowerInvariant() + " page.", Location = new Point(12, 12), AutoSize = true });
            tabs.TabPages.Add(tab);
        }
        tabs.SelectedPageChanged += (_, _) => Say("Tab: " + tabs.SelectedPage?.Text);
        area.Controls.Add(tabs);
    }

    private void BuildViews(StratumRibbonPage page)
    {
        var area = Holder(page);
        var calendar = new StratumCalendar { Location = new Point(12, 12) };
        calendar.SetDate(new DateTime(2026, 5, 19));
        calendar.DateSelected += (_, e) => Say("Calendar: " + e.Start.ToString("yyyy-MM-dd"));
        area.Controls.Add(calendar);

        var markup = new StratumLabel
        {
            AllowHtml = true, WordWrap = true, Bounds = new Rectangle(300, 12, 420, 60),
            Text = "Markup: <b>bold</b>, <i>italic</i>, <u>underlined</u> and <color=#C0392B>red</color> text.",
        };
        area.Controls.Add(markup);

        var panel = new StratumPanel { Bounds = new Rectangle(300, 84, 200, 120), ShowBorder = true };
        panel.Controls.Add(new StratumLabel { Text = "A bordered panel", Location = new Point(10, 10), AutoSize = true });
        area.Controls.Add(panel);
        var group = new StratumGroupBox { Text = "Group box", Bounds = new Rectangle(512, 84, 208, 120) };
        group.Controls.Add(new StratumCheck { Text = "Inside the group", Bounds = new Rectangle(10, 30, 180, 24) });
        area.Controls.Add(group);

        var progress = new StratumProgressBar { Bounds = new Rectangle(300, 216, 420, 22), Value = 60, ShowText = true };
        area.Controls.Add(progress);
        var scroll = new StratumScrollBar { Orientation = Orientation.Horizontal, Bounds = new Rectangle(300, 248, 420, 14), Maximum = 100, LargeChange = 10 };
        scroll.ValueChanged += (_, _) => { progress.Value = scroll.Value; Say("Scroll: " + scroll.Value); };
        area.Controls.Add(scroll);

        var code = new StratumCodeView { Bounds = new Rectangle(12, 280, 708, 190) };
        code.AppendText("// A few lines of code in the code view\nstatic int Add(int a, int b)\n{\n    return a + b;\n}\n");
        area.Controls.Add(code);
    }

    private void BuildDocking(StratumRibbonPage page)
    {
        var area = Holder(page);
        var host = new UserControl { Dock = DockStyle.Fill };
        area.Controls.Add(host);
        var docks = new StratumDockManager { Form = host };
        var files = new StratumList { Dock = DockStyle.Fill };
        foreach (var name in new[] { "report.pdf", "week-19.json", "notes.txt" }) files.Items.Add(name);
        docks.AddPanel(StratumDockingStyle.Left, files, "Files").Width = 220;
        docks.AddPanel(StratumDockingStyle.Right, new StratumLabel { Text = "Size: 24 KB\nChanged: 2026-05-19", WordWrap = true, TextAlign = ContentAlignment.TopLeft, Dock = DockStyle.Fill, Padding = new Padding(8) }, "Properties").Width = 220;
        var output = docks.AddPanel(StratumDockingStyle.Bottom, new StratumTextBox { Multiline = true, Text = "Build started...\r\nBuild succeeded.", Dock = DockStyle.Fill }, "Output");
        output.Height = 140;
        var log = docks.AddPanel(StratumDockingStyle.Right, new StratumLabel { Text = "Nothing logged.", Dock = DockStyle.Fill, Padding = new Padding(8) }, "Log");
        log.Visibility = StratumDockVisibility.AutoHide;
        host.Controls.Add(new StratumLabel { Text = "The document area: drag a panel's caption to dock it elsewhere or float it.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
    }
}
