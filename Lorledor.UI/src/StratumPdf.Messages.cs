/*
 * Handles the JSON messages posted from the WebView2 page and maps each "action" onto control
 * state, pending tasks, clipboard work or events, and also supplies the control's painting, theme
 * colours and design-time helpers. Replies to awaited requests are matched by "key" against the
 * pendingBytes and pendingReplies maps of completion sources, while "State" messages overwrite the
 * whole set of viewer properties before stateChanged fires. Work that must touch the UI or a
 * disposed check is queued with BeginInvoke. At design time, selection, parent changes and the
 * tasks badge lead to ShowTasks, and CreatePages builds a ribbon inside one designer transaction.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Lorledor.UI;

public partial class StratumPdf : Control
{
	private void OnMessage(CoreWebView2WebMessageReceivedEventArgs e)
	{
		// Every message must be a JSON string with an "action" property; GetProperty throws if a
		// case's required property is absent.
		using var message = JsonDocument.Parse(e.TryGetWebMessageAsString());
		var root = message.RootElement;
		var action = root.GetProperty("action").GetString() ?? "";
		// Counts State messages per whole second of TickCount64. When the second changes, a count
		// above one is traced and the counter restarts at zero.
		if (action == "State")
		{
			stateCount++;
			
			var second = Environment.TickCount64 / 1000;
			if (second != stateSecond)
			{
				if (stateCount > 1) Trace($"[{stateCount}/sec]");
				stateSecond = second;
				stateCount = 0;
			}}
		// The trace shows only the first six characters of a key, so "abcdef1234" is logged as
		// ":abcdef"; State messages are not traced because they are counted above.
		if (action != "State")
			Trace($"{action}{(root.TryGetProperty("key", out var key) ? $":{(key.GetString() ?? "")[..Math.Min(6, (key.GetString() ?? "").Length)]}" : "")}{(root.TryGetProperty("name", out var name) ? $":{name.GetString()}" : "")}");
		switch (action)
		{
			case "Ready":
				// TrySetResult lets a repeated Ready pass without throwing once readySource has
				// completed.
				readySource.TrySetResult(true);
				_ = ApplyViewerColoursAsync();
				UpdateLayerPaneAsync();
				break;

			case "State":
				var pages = root.GetProperty("Count").GetInt32();
				// A change in page count is treated as a new document, so documentGeneration moves
				// on.
				if (pages != PageCount) documentGeneration++;
				PageCount = pages;
				currentPage = root.GetProperty("Page").GetInt32();
				modelRevision = root.GetProperty("ModelRevision").GetInt32();
				IsModified = root.GetProperty("IsModified").GetBoolean();
				Tool = root.GetProperty("Tool").GetString() ?? "";
				CanUndo = root.GetProperty("CanUndo").GetBoolean();
				CanRedo = root.GetProperty("CanRedo").GetBoolean();
				Found = root.GetProperty("Found").GetInt32();
				FoundAt = root.GetProperty("FoundAt").GetInt32();
				TextSelected = root.GetProperty("TextSelected").GetBoolean();
				TextLook = new() {
					Family = root.GetProperty(nameof(StratumPdfTextLook.Family)).GetString() ?? "Arial",
					Size = root.GetProperty(nameof(StratumPdfTextLook.Size)).GetDouble(),
					Bold = root.GetProperty(nameof(StratumPdfTextLook.Bold)).GetBoolean(),
					Italic = root.GetProperty(nameof(StratumPdfTextLook.Italic)).GetBoolean(),
					Underline = root.GetProperty(nameof(StratumPdfTextLook.Underline)).GetBoolean(),
					Colour = ColorTranslator.FromHtml(root.GetProperty(nameof(StratumPdfTextLook.Colour)).GetString() ?? "#000000")
				};
				InkColour = ColorTranslator.FromHtml(root.GetProperty("InkColour").GetString() ?? "#ff0000");
				InkWidth = root.GetProperty("InkWidth").GetDouble();
				SelectedType = root.GetProperty("SelectedType").GetString() ?? "";
				HasTextSelection = root.GetProperty("HasTextSelection").GetBoolean();
				MeasureScale = root.GetProperty("MeasureScale").GetDouble();
				MeasureUnit = root.GetProperty("MeasureUnit").GetString() ?? "pt";
				ObjectsSelected = root.GetProperty("ObjectsSelected").GetInt32();
				IsGrey = root.GetProperty("IsGrey").GetBoolean();
				LayerCount = root.GetProperty("LayerCount").GetInt32();
				// With native panels the control owns PanelShown and Side, so the page's values
				// are ignored here.
				if (!nativePanels)
				{
					PanelShown = root.GetProperty("PanelShown").GetBoolean();
					Side = root.GetProperty("Side").GetString() ?? "right";
				}
				SelectedComment = root.GetProperty("SelectedComment").GetString() ?? "";
				Instruction = root.GetProperty("Instruction").GetString() ?? "";
				// stateChanged is raised only after every property is updated, so handlers see one
				// consistent set of values.
				stateChanged?.Invoke(this, EventArgs.Empty);
				break;

			case "Closed":
				// Closed completes the pending open with a null result. It takes FilePath from
				// pendingPath, records it in the recent list when KeepRecent is set, and clears
				// any shown problem text.
				FilePath = pendingPath;
				if (FilePath != null && KeepRecent) StratumPdfRecent.Note(FilePath);
				problem = null;
				documentGeneration++;
				PageCount = root.GetProperty("Count").GetInt32();
				IsEncrypted = root.GetProperty("IsEncrypted").GetBoolean();
				openCompletion?.TrySetResult(null);
				documentOpened?.Invoke(this, EventArgs.Empty);
				break;

			case "Opened":
				var path = root.GetProperty("message").GetString() ?? "";
				problem = path;
				// TrySetResult is false when openCompletion is null or already completed, so only the first
				// Opened for a pending open raises documentOpened. problem is set either way.
				if (openCompletion?.TrySetResult(path) != true) break;
				documentOpened?.Invoke(this, EventArgs.Empty);
				break;

			case "Rendered":
				var renderKey = root.GetProperty("key").GetString() ?? "";
				// The entry stays in pendingBytes; a key with no received chunks completes with an
				// empty array.
				if (pendingBytes.TryGetValue(renderKey, out var pageRendered))
					pageRendered.TrySetResult(receivedChunks.TryRemove(renderKey, out var bytes) ? bytes : []);
				break;

			case "renderFailed":
				var failedKey = root.GetProperty("key").GetString() ?? "";
				if (pendingBytes.TryGetValue(failedKey, out var failedPage))
					failedPage.TrySetException(new InvalidOperationException(root.GetProperty("message").GetString()));
				break;

			case "Layers":
				var layerKey = root.GetProperty("key").GetString() ?? "";
				// A reply carrying an "Opened" property faults the waiting task with that text;
				// otherwise its "Output" JSON is returned, or "[]" when that is null.
				if (pendingReplies.TryGetValue(layerKey, out var layers)) {
					if (root.TryGetProperty("Opened", out var failure))
						layers.TrySetException(new InvalidOperationException(failure.GetString()));
					else
						layers.TrySetResult(root.GetProperty("Output").GetString() ?? "[]");
				}
				break;

			case "Failed":
				var failedName = root.GetProperty("name").GetString() ?? "";
				// disposed is read when the queued call runs on the UI thread, not when the message
				// arrives.
				BeginInvoke(new Action(() => { if (!disposed) Fail(failedName); }));
				break;

			case "right":
			case "colours":
			case "layerPane":
			case "selection":
			case "Bookmarks":
			case "layerFailed":
			case "renameBookmark":
				// Panel-related actions are passed on to OnPanelMessage with the parsed root.
				OnPanelMessage(action, root);
				break;

			case "Copy":
				try {
					// Any failure to set the clipboard becomes a notification in the page instead
					// of an exception.
					Clipboard.SetText(root.GetProperty("text").GetString() ?? "");
				} catch {
					Note("Unable to access the clipboard because another program is using it");
				}
				break;

			case "Copied":
				var encoded = root.GetProperty("image").GetString() ?? "";
				var copiedText = root.TryGetProperty("text", out var copiedTextElement) ? copiedTextElement.GetString() ?? "" : "";
				var dataObject = new DataObject();
				dataObject.SetData("Rich Text Format", encoded);
				if (copiedText.Length > 0) dataObject.SetText(copiedText);
				try {
					// Clipboard.SetDataObject keeps the data after the program exits and retries
					// five times, 100 ms apart, before throwing ExternalException.
					Clipboard.SetDataObject(dataObject, true, 5, 100);
				} catch (ExternalException) {
					Note("Unable to access the clipboard because another program is using it");
				}
				break;

			case "Paste":
				// Only a JSON true turns inPlace on; a missing, false or non-boolean value gives
				// false.
				var inPlace = root.TryGetProperty("inPlace", out var placeElement) && placeElement.ValueKind == JsonValueKind.True;
				BeginInvoke(new Action(() => { if (!disposed) PasteAsync(inPlace); }));
				break;

			case "locked":
				var what = root.GetProperty("what").GetString() ?? "another Stratum control";
				// featureLocked is raised on the UI thread, with the fallback wording when "what"
				// is null.
				BeginInvoke(new Action(() => featureLocked?.Invoke(this, new StratumPdfLockedEventArgs(what))));
				break;
		}
	}

	public event EventHandler<StratumPdfCompareForm>? CompareOpened {
		// This add retries the combine until no other thread has replaced compareOpened between the read and
		// the swap. The other events use the same pattern.
		add { System.EventHandler<StratumPdfCompareForm>? handler = compareOpened, little; do { little = handler; System.EventHandler<StratumPdfCompareForm>? combined = (System.EventHandler<StratumPdfCompareForm>?)Delegate.Combine(little, value); handler = Interlocked.CompareExchange(ref compareOpened, combined, little); } while (!ReferenceEquals(handler, little)); }
		remove { System.EventHandler<StratumPdfCompareForm>? handler = compareOpened, little; do { little = handler; System.EventHandler<StratumPdfCompareForm>? combined = (System.EventHandler<StratumPdfCompareForm>?)Delegate.Remove(little, value); handler = Interlocked.CompareExchange(ref compareOpened, combined, little); } while (!ReferenceEquals(handler, little)); }
	}

	/// <summary>
	/// Returns true straight away when nothing is modified; otherwise it asks, captioned with the
	/// form's text or the product name if that text is empty, and only Yes allows the replace.
	/// </summary>
	internal bool MayReplaceDocument() => !IsModified || StratumMessageBox.Show(FindForm(), "This document has unsaved changes. Discard them and open another document?", FindForm()?.Text is {Length: > 0} t ? t : Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;

	private string? OutputFile(string filter, string extension, string title)
	{
		// The suggested file name keeps the current document's base name ("document" when there is
		// none) with the new extension, and the dialog starts in that document's folder.
		var name = Path.GetFileNameWithoutExtension(FilePath ?? "document");
		using var dialog = new SaveFileDialog { Filter = filter, Title = title, DefaultExt = extension, AddExtension = true, OverwritePrompt = true, FileName = name + extension, InitialDirectory = FilePath == null ? "" : Path.GetDirectoryName(FilePath) };
		return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.FileName : null;
	}

	/// <summary>
	/// JString turns the text into a quoted JSON literal, so quotes or backslashes in it cannot
	/// break the script.
	/// </summary>
	private void Note(string text) => Script($"showNotification({JString(text)});");
	private string WrapResult(string script) { problem = script; Invalidate(); return script; }

	/// <summary>
	/// A theme change updates the WebView background, reapplies the viewer colours and repaints the
	/// fallback surface.
	/// </summary>
	private void OnThemeChanged(object? sender, EventArgs e) { if (webView != null) webView.DefaultBackgroundColor = StratumTheme.WindowBack; _ = ApplyViewerColoursAsync(); Invalidate(); }

	public static IReadOnlyDictionary<string, string> PageColours(StratumPalette p)
	{
		// Formats a colour as lowercase hex CSS, e.g. R=255, G=0, B=16 gives "#ff0010".
		static string Css(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
		// Weighted brightness picks the text colour on the accent: for (0, 120, 215) it is (0 +
		// 70440 + 24510) / 1000 = 94, not above 150, so white is used.
		var onAccent = (p.Accent.R * 299 + p.Accent.G * 587 + p.Accent.B * 114) / 1000 > 150 ? Color.Black : Color.White;
		return new Dictionary<string, string> {
			[nameof(p.WindowBack)] = Css(p.WindowBack), ["text"] = Css(p.Text),
			[nameof(p.DisabledText)] = Css(p.DisabledText), [nameof(p.Border)] = Css(p.Border),
			[nameof(p.Accent)] = Css(p.Accent), [nameof(onAccent)] = Css(onAccent),
			[nameof(p.ButtonHover)] = Css(p.ButtonHover), [nameof(p.ButtonPressed)] = Css(p.ButtonPressed),
			[nameof(p.RibbonBack)] = Css(p.RibbonBack), [nameof(p.EditorBack)] = Css(p.EditorBack),
			[nameof(p.Selection)] = Css(p.Selection),
			[nameof(StratumTheme.Mix)] = Css(StratumTheme.Mix(p.WindowBack,
				p.IsDark ? Color.White : Color.Black, p.IsDark ? 0.06 : 0.12)),
			["darkReader"] = p.IsDark ? "dynamic" : "off"
		};
	}

	private static string JString(string text) => JsonSerializer.Serialize(text);

	private static string JBool(bool value) => value ? "dynamic" : "off";

	protected override void OnPaint(PaintEventArgs e)
	{
		e.Graphics.Clear(StratumTheme.WindowBack);
		// problem text is drawn in the normal text colour; otherwise a placeholder is drawn in the
		// disabled colour, naming the control and document file in design mode.
		var message = problem ?? (!IsDesignMode ? "Click the Capture icon to take a photo or scan a document." : nameof(StratumPdf) + (documentPath == null ? "" : $" - document: {Path.GetFileName(documentPath)}"));
		var area = ClientRectangle; area.Inflate(-Dpi.Units(this, 16), -Dpi.Units(this, 16));
		TextRenderer.DrawText(e.Graphics, message, StratumTheme.Font, area, problem != null ? StratumTheme.Text : StratumTheme.DisabledText, TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
		if (IsDesignMode) DrawTasksBadge(e.Graphics);
	}

	[DefaultValue((string?)null), Category("Behavior")]
	public string? DocumentPath {
		get => documentPath;
		set {
			// Blank or whitespace paths become null. A document is opened only at run time, once
			// the handle exists and the user allows discarding unsaved changes.
			documentPath = string.IsNullOrWhiteSpace(value) ? null : value;
			if (!IsDesignMode && IsHandleCreated && documentPath != null && MayReplaceDocument()) OpenAsync(documentPath);
			if (IsDesignMode) Invalidate();
		}
	}

	public override ISite? Site {
		get => base.Site;
		// The handler is detached from the previous selection service before the site changes, so
		// a re-sited control never holds two subscriptions.
		set { if (selectionService != null) selectionService.SelectionChanged -= OnSelectionChanged; base.Site = value; selectionService = StratumDesign.Selection(value); if (selectionService != null) selectionService.SelectionChanged += OnSelectionChanged; }
	}

	internal Rectangle TasksArrowBox {
		// A square of 16 units inset 4 units from the top and right; with those values on a
		// 200-wide control it sits at (180, 4).
		get { int t = Dpi.Units(this, 16); return new(Width - t - Dpi.Units(this, 4), Dpi.Units(this, 4), t, t); }
	}

	private void OnSelectionChanged(object? sender, EventArgs e)
	{
		// The tasks open only when this control is the primary selection and the mouse is over the
		// badge.
		if (selectionService?.PrimarySelection != (object)this) return;
		var client = PointToClient(Control.MousePosition);
		if (TasksArrowBox.Contains(client)) OpenTasks();
	}

	protected override void OnParentChanged(EventArgs e)
	{
		base.OnParentChanged(e);
		if (OpenTasksOnDrop && Parent != null && GetService(typeof(IDesignerHost)) is IDesignerHost { Loading: false }) OpenTasks();
	}

	private void OpenTasks()
	{
		// BeginInvoke needs a window handle, so without one the tasks are shown at once.
		if (IsHandleCreated) BeginInvoke(new Action(ShowTasks));
		else ShowTasks();
	}

	private void DrawTasksBadge(Graphics graphics)
	{
		var r = TasksArrowBox;
		using (var back = new SolidBrush(StratumTheme.EditorBack)) graphics.FillRectangle(back, r);
		// Width and height are reduced by one so the border stays inside the box.
		using (var border = new Pen(StratumTheme.Border)) graphics.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
		// The triangle points left; for a 16-wide box a is 4, giving points (cx+3, cy-4), (cx+3,
		// cy+4) and (cx-2, cy).
		var cx = r.X + r.Width / 2; var cy = r.Y + r.Height / 2; var a = r.Width / 4;
		using var arrow = new SolidBrush(StratumTheme.Text);
		graphics.FillPolygon(arrow, new Point[] { new(cx + a / 2 + 1, cy - a), new(cx + a / 2 + 1, cy + a), new(cx - a / 2, cy) });
	}

	/// <summary>
	/// Uses the control's own Ribbon first, then the ribbon of a StratumRibbonForm root, then any
	/// ribbon in the container.
	/// </summary>
	internal static StratumRibbon? DesignRibbon(StratumPdf pdf, IDesignerHost host) => pdf.Ribbon
		?? (host.RootComponent as StratumRibbonForm)?.Ribbon
		?? host.Container.Components.OfType<StratumRibbon>().FirstOrDefault();

	internal static void CreatePages(StratumPdf pdf, IDesignerHost host, string? page)
	{
		var changeService = host.GetService(typeof(IComponentChangeService)) as IComponentChangeService;
		using var transaction = host.CreateTransaction(page == null ? "Select ribbon tab" : $"{page} ribbon tab");
		var ribbon = DesignRibbon(pdf, host);
		// A new ribbon is added between OnComponentChanging and OnComponentChanged so the designer
		// records the change to the root's Controls.
		if (ribbon == null && host.RootComponent is Control root) {
			ribbon = (StratumRibbon)host.CreateComponent(typeof(StratumRibbon), "ribbon");
			ribbon.Dock = DockStyle.Top;
			var controls = TypeDescriptor.GetProperties(root)["Controls"];
			changeService?.OnComponentChanging(root, controls);
			root.Controls.Add(ribbon);
			changeService?.OnComponentChanged(root, controls, null, null);
		}
		// Returning here disposes the transaction without Commit, which cancels it.
		if (ribbon == null) return;
		StratumPdfRibbon.Build(ribbon, host, page);
		// Ribbon is set through a property descriptor so the designer sees the assignment, and
		// only when it differs.
		if (!ReferenceEquals(pdf.Ribbon, ribbon)) SetDesignProperty(pdf, host, nameof(Ribbon), ribbon);
		transaction.Commit();
	}

	internal static void SetDesignProperty(IComponent component, IDesignerHost host, string name, object? value)
	{
		// A missing property leaves the component unchanged.
		var property = TypeDescriptor.GetProperties(component)[name]; if (property == null) return;
		using var transaction = host.CreateTransaction($"Set {name}"); property.SetValue(component, value); transaction.Commit();
	}

	[DefaultValue(false), Category("Behavior")]
	public bool NativePanels { get => nativePanels; set { nativePanels = value; UpdateLayerPaneAsync(); } }

	internal LayerPaneModel LayerPane { get; private set; }
	internal BookmarkModel Bookmarks { get; private set; }

	public event EventHandler BookmarksChanged {
		add { System.EventHandler? handler = bookmarksChanged, little; do { little = handler; System.EventHandler? combined = (System.EventHandler?)Delegate.Combine(little, value); handler = Interlocked.CompareExchange(ref bookmarksChanged, combined, little); } while (!ReferenceEquals(handler, little)); }
		remove { System.EventHandler? handler = bookmarksChanged, little; do { little = handler; System.EventHandler? combined = (System.EventHandler?)Delegate.Remove(little, value); handler = Interlocked.CompareExchange(ref bookmarksChanged, combined, little); } while (!ReferenceEquals(handler, little)); }
	}

	public event EventHandler<StratumPdfPanelEventArgs> BookmarkRenameRequested {
		add { System.EventHandler<StratumPdfPanelEventArgs>? handler = bookmarkRenameRequested, little; do { little = handler; System.EventHandler<StratumPdfPanelEventArgs>? combined = (System.EventHandler<StratumPdfPanelEventArgs>?)Delegate.Combine(little, value); handler = Interlocked.CompareExchange(ref bookmarkRenameRequested, combined, little); } while (!ReferenceEquals(handler, little)); }
		remove { System.EventHandler<StratumPdfPanelEventArgs>? handler = bookmarkRenameRequested, little; do { little = handler; System.EventHandler<StratumPdfPanelEventArgs>? combined = (System.EventHandler<StratumPdfPanelEventArgs>?)Delegate.Remove(little, value); handler = Interlocked.CompareExchange(ref bookmarkRenameRequested, combined, little); } while (!ReferenceEquals(handler, little)); }
	}
}
