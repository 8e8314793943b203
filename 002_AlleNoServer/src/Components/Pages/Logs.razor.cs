/*
 * A Blazor page at /protokoll shows the tail of one log file, with a day picker, a text search, a
 * warnings-and-errors filter and an optional refresh every five seconds. OnInitialized lists the
 * files, selects the first one, loads it and starts the timer. Each control handler stores its
 * value and calls Reload. Reload lists the files again, checks that the selection still exists and
 * asks LogReader for the matching lines. BuildRenderTree draws only from _files, _lines and the
 * filter fields, so after any change Reload must run before the next render to keep the view
 * current.
 */
using AlleNo.Server.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.Globalization;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Only requests that pass the default authorization policy reach this page.
/// </summary>
[Route("/protokoll")]
[Authorize]
public class Logs : ComponentBase, IDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ServerPaths Paths { get; set; } = null!;
    /// <summary>
    /// Reload uses the reader to list files and fetch filtered lines.
    /// </summary>
    [Inject] private LogReader Reader { get; set; } = null!;

    /// <summary>
    /// Both lists start empty rather than null, so the Count checks during rendering always have a
    /// value.
    /// </summary>
    private IReadOnlyList<LogFileInfo> _files = Array.Empty<LogFileInfo>();
    private IReadOnlyList<LogLine> _lines = Array.Empty<LogLine>();
    /// <summary>
    /// This is null only when no log file exists; Reload replaces it with the first file if the
    /// chosen file is no longer listed.
    /// </summary>
    private string? _selectedFile;
    private string _search = "";
    private bool _errorsOnly;
    /// <summary>
    /// This gates the timer callback only; the timer itself keeps ticking while the switch is off.
    /// </summary>
    private bool _autoRefresh = true;
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Each sequence number marks a fixed position in the tree for Blazor's diffing, so they must
    /// stay constant per call site even inside loops and branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)((b) =>
        {
            b.AddMarkupContent(2, "Protokoll – AlleNo");
        }
        ));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dc-page-head");
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.h5);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)((b) =>
        {
            b.AddContent(9, "Protokoll");
        }
        ));
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n    ");
        builder.OpenComponent<MudText>(11);
        builder.AddComponentParameter(12, "Typo", Typo.body2);
        builder.AddComponentParameter(13, "Class", "dc-kpi-hint");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)((b) =>
        {
            // This counts the lines after search and level filtering, not the lines in the file.
            b.AddContent(15, _lines.Count);
            b.AddContent(16, " Zeile(n)");
        }
        ));
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n    ");
        builder.OpenComponent<MudSpacer>(18);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n    ");
        builder.OpenComponent<MudSwitch<bool>>(20);
        builder.AddComponentParameter(21, "Color", Color.Primary);
        builder.AddComponentParameter(22, "Label", "Automatisch aktualisieren");
        builder.AddComponentParameter(23, "Value", _autoRefresh);
        // The switch only flips the flag and does not reload; the change takes effect at the next
        // timer tick.
        builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, value => _autoRefresh = value, _autoRefresh)));
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\n    ");
        builder.OpenComponent<MudButton>(26);
        builder.AddComponentParameter(27, "Variant", Variant.Outlined);
        builder.AddComponentParameter(28, "Size", Size.Small);
        builder.AddComponentParameter(29, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 " +
                "3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-" +
                "2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)((b) =>
        {
            b.AddMarkupContent(32, "\n        Aktualisieren\n    ");
        }
        ));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n\n");
        builder.OpenComponent<MudPaper>(34);
        builder.AddComponentParameter(35, "Elevation", 2);
        builder.AddComponentParameter(36, "Class", "pa-4 mt-2");
        builder.AddAttribute(37, "ChildContent", (RenderFragment)((b) =>
        {
            b.OpenElement(38, "div");
            b.AddAttribute(39, "style", "display:flex; gap:12px; align-items:center; flex-wrap:wrap;");
            b.OpenComponent<MudSelect<string>>(40);
            b.AddComponentParameter(41, "Value", _selectedFile);
            b.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFileChanged));
            b.AddComponentParameter(43, "Label", "Tag");
            b.AddComponentParameter(44, "Variant", Variant.Outlined);
            b.AddComponentParameter(45, "Dense", true);
            b.AddComponentParameter(46, "Style", "min-width:230px;");
            b.AddAttribute(47, "ChildContent", (RenderFragment)((c) =>
            {
                // Items appear in the order ListFiles returns them, and the first file is the
                // default selection.
                foreach (var file in _files)
                {
                    c.OpenComponent<MudSelectItem<string>>(48);
                    c.AddComponentParameter(49, "Value", file.FileName);
                    c.AddAttribute(50, "ChildContent", (RenderFragment)((d) =>
                    {
                        // Shows a weekday-and-date label when the file name holds an eight-digit
                        // date, otherwise the raw name.
                        d.AddContent(51, DayLabel(file.FileName));
                        d.AddContent(52, " (");
                        d.AddContent(53, UiHelpers.FormatBytes(file.SizeBytes));
                        d.AddMarkupContent(54, ")\n                ");
                    }
                    ));
                    c.CloseComponent();
                }
            }
            ));
            b.CloseComponent();
            b.AddMarkupContent(55, "\n\n        ");
            b.OpenComponent<MudTextField<string>>(56);
            b.AddComponentParameter(57, "Value", _search);
            // With Immediate set, each keystroke raises OnSearchChanged, so the file is read again
            // per keystroke; clearing the field can send null, which the handler maps to "".
            b.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string?>(this, OnSearchChanged));
            b.AddComponentParameter(59, "Immediate", true);
            b.AddComponentParameter(60, "Label", "Suchen");
            b.AddComponentParameter(61, "Variant", Variant.Outlined);
            b.AddComponentParameter(62, "Dense", true);
            b.AddComponentParameter(63, "Clearable", true);
            b.AddComponentParameter(64, "Style", "min-width:260px;");
            b.AddComponentParameter(65, "Placeholder", "z. B. Hostname, Paketname, Exit-Code");
            b.CloseComponent();
            b.AddMarkupContent(66, "\n\n        ");
            b.OpenComponent<MudSwitch<bool>>(67);
            b.AddComponentParameter(68, "Value", _errorsOnly);
            b.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnErrorsOnlyChanged));
            b.AddComponentParameter(70, "Color", Color.Error);
            b.AddComponentParameter(71, "Label", "Nur Warnungen und Fehler");
            b.CloseComponent();
            b.AddMarkupContent(72, "\n\n        ");
            b.OpenComponent<MudSpacer>(73);
            b.CloseComponent();
            b.AddMarkupContent(74, "\n        ");
            b.OpenComponent<MudButton>(75);
            b.AddComponentParameter(76, "Size", Size.Small);
            b.AddComponentParameter(77, "Variant", Variant.Outlined);
            b.AddComponentParameter(78, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-" +
                "1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>");
            b.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
            b.AddAttribute(80, "ChildContent", (RenderFragment)((c) =>
            {
                c.AddMarkupContent(81, "\n            Kopieren\n        ");
            }
            ));
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(82, "\n\n    ");
            b.OpenComponent<MudText>(83);
            b.AddComponentParameter(84, "Typo", Typo.button);
            b.AddComponentParameter(85, "Class", "mt-2");
            b.AddComponentParameter(86, "Style", "display:block;");
            b.AddAttribute(87, "ChildContent", (RenderFragment)((c) =>
            {
                c.AddMarkupContent(88, "\n        Datei: ");
                c.OpenElement(89, "code");
                // With no selected file, combining with "" leaves just the log directory path.
                c.AddContent(90, System.IO.Path.Combine(Paths.LogsDir, _selectedFile ?? ""));
                c.CloseElement();
                c.AddMarkupContent(91, " —\n        die letzten 14 Tage bleiben erhalten.\n    ");
            }
            ));
            b.CloseComponent();
            // An empty list of files and an empty result are reported separately: the second
            // covers an empty file as well as filters that match nothing.
            if (_files.Count == 0)
            {
                b.OpenComponent<MudAlert>(92);
                b.AddComponentParameter(93, "Severity", Severity.Info);
                b.AddComponentParameter(94, "Dense", true);
                b.AddComponentParameter(95, "Class", "mt-3");
                b.AddAttribute(96, "ChildContent", (RenderFragment)((c) =>
                {
                    c.AddMarkupContent(97, "\n            Es liegen noch keine Protokolldateien vor.\n        ");
                }
                ));
                b.CloseComponent();
            }
            else if (_lines.Count == 0)
            {
                b.OpenComponent<MudAlert>(98);
                b.AddComponentParameter(99, "Severity", Severity.Info);
                b.AddComponentParameter(100, "Dense", true);
                b.AddComponentParameter(101, "Class", "mt-3");
                b.AddAttribute(102, "ChildContent", (RenderFragment)((c) =>
                {
                    c.AddMarkupContent(103, "\n            Keine Zeilen für diese Auswahl.\n        ");
                }
                ));
                b.CloseComponent();
            }
            else
            {
                b.OpenElement(104, "div");
                b.AddAttribute(105, "class", "dc-log mt-3");
                foreach (var line in _lines)
                {
                    b.OpenElement(106, "div");
                    // A line whose level has no mapping keeps only the base class and gets no
                    // colour modifier.
                    b.AddAttribute(107, "class", "dc-log-line " + LevelClass(line.Level));
                    b.AddContent(108, line.Text);
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }
        ));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _files = Reader.ListFiles();
        // FirstOrDefault yields null when there are no files, which makes Reload return no lines.
        _selectedFile = _files.FirstOrDefault()?.FileName;
        Reload();
        // The first tick comes five seconds after start and later ticks every five seconds. The
        // callback runs on a thread-pool thread, so it uses InvokeAsync to run Reload and
        // StateHasChanged on the component's dispatcher.
        _timer = new System.Threading.Timer(_ =>
        {
            if (_autoRefresh)
            {
                _ = InvokeAsync(() =>
                {
                    Reload();
                    // The timer is not a UI event, so no render happens on its own; this call is
                    // what makes the new lines visible.
                    StateHasChanged();
                });
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Reload is called at startup, by every filter handler and by the timer, so the file list and
    /// lines are always rebuilt together.
    /// </summary>
    private void Reload()
    {
        _files = Reader.ListFiles();
        // The selection survives only while its file is still listed. For example, if the selected
        // file leaves the directory, the view falls back to the first listed file instead of
        // reading a missing one.
        if (_selectedFile is null || _files.All(f => f.FileName != _selectedFile))
        {
            _selectedFile = _files.FirstOrDefault()?.FileName;
        }
        // Search text and the errors-only flag go to the reader along with the count 500, so
        // filtering happens there rather than in this component.
        _lines = _selectedFile is not null
            ? Reader.ReadTail(_selectedFile, 500, _search, _errorsOnly)
            : Array.Empty<LogLine>();
    }

    /// <summary>
    /// The handlers only store the new value and reload; the event callback then triggers the
    /// render without an explicit StateHasChanged.
    /// </summary>
    private void OnFileChanged(string value)
    {
        _selectedFile = value;
        Reload();
    }

    /// <summary>
    /// Null is stored as "" so the reader always gets a non-null search string.
    /// </summary>
    private void OnSearchChanged(string? value)
    {
        _search = value ?? "";
        Reload();
    }

    private void OnErrorsOnlyChanged(bool value)
    {
        _errorsOnly = value;
        Reload();
    }

    /// <summary>
    /// Every ASCII digit in the name is concatenated, wherever it sits, and the result must be
    /// exactly eight digits forming a valid yyyyMMdd date. For example, "app-1.log" yields "1",
    /// fails the length check and is returned unchanged. A null provider means the current culture
    /// supplies the weekday name.
    /// </summary>
    private static string DayLabel(string fileName)
    {
        var digits = new string(fileName.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 8 || !DateTime.TryParseExact(digits, "yyyyMMdd", null, DateTimeStyles.None, out var day))
        {
            return fileName;
        }
        return day.ToString("dddd, dd.MM.yyyy");
    }

    /// <summary>
    /// Fatal and error share the error style, and verbose and debug share the muted style; any
    /// other code, including an empty one, maps to "".
    /// </summary>
    private static string LevelClass(string level) => level switch
    {
        "ERR" or "FTL" => "dc-log-err",
        "WRN" => "dc-log-wrn",
        "DBG" or "VRB" => "dc-log-dbg",
        _ => ""
    };

    private Task CopyAsync()
    {
        // Only the lines in _lines are copied, so the current search and level filter also apply
        // to the clipboard text. The lines are joined with the server's newline sequence. This
        // relies on a alleNo.copyText function being defined in the page's JavaScript.
        return JS.InvokeVoidAsync("alleNo.copyText", string.Join(Environment.NewLine, _lines.Select(l => l.Text))).AsTask();
    }

    /// <summary>
    /// Disposing the timer stops further ticks once the component leaves the page, so no more
    /// reloads or renders are queued for it.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
    }
}
