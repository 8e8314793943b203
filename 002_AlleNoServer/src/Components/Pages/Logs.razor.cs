using AlleNo.Server.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Globalization;

namespace AlleNo.Server.Components.Pages;

[global::Microsoft.AspNetCore.Components.RouteAttribute("/protokoll")]
[global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
public class Logs : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
{
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ISnackbar Snackbar { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private IJSRuntime JS { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ServerPaths Paths { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private LogReader Reader { get; set; } = null!;

    private IReadOnlyList<LogFileInfo> _files = Array.Empty<LogFileInfo>();
    private IReadOnlyList<LogLine> _lines = Array.Empty<LogLine>();
    private string? _selectedFile;
    private string _search = "";
    private bool _errorsOnly;
    private bool _autoRefresh = true;
    private System.Threading.Timer? _timer;

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(2, "Protokoll – AlleNo");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "dc-page-head");
        __builder.OpenComponent<global::MudBlazor.MudText>(6);
        __builder.AddComponentParameter(7, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h5));
        __builder.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(9, "Protokoll");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(10, "\n    ");
        __builder.OpenComponent<global::MudBlazor.MudText>(11);
        __builder.AddComponentParameter(12, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.body2));
        __builder.AddComponentParameter(13, "Class", "dc-kpi-hint");
        __builder.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // The count shows the lines after filtering, not the size of the file.
            __builder2.AddContent(15, _lines.Count);
            __builder2.AddContent(16, " Zeile(n)");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.OpenComponent<global::MudBlazor.MudSpacer>(18);
        __builder.CloseComponent();
        __builder.AddMarkupContent(19, "\n    ");
        __builder.OpenComponent<global::MudBlazor.MudSwitch<bool>>(20);
        __builder.AddComponentParameter(21, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
        __builder.AddComponentParameter(22, "Label", "Automatisch aktualisieren");
        __builder.AddComponentParameter(23, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_autoRefresh));
        // Switching auto-refresh off only sets the flag. The timer keeps running and checks the
        // flag on each tick.
        __builder.AddComponentParameter(24, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<bool>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _autoRefresh = __value, _autoRefresh))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(25, "\n    ");
        __builder.OpenComponent<global::MudBlazor.MudButton>(26);
        __builder.AddComponentParameter(27, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
        __builder.AddComponentParameter(28, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
        __builder.AddComponentParameter(29, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 " +
                "3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-" +
                "2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>"));
        __builder.AddComponentParameter(30, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Reload)));
        __builder.AddAttribute(31, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(32, "\n        Aktualisieren\n    ");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\n\n");
        __builder.OpenComponent<global::MudBlazor.MudPaper>(34);
        __builder.AddComponentParameter(35, "Elevation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
        __builder.AddComponentParameter(36, "Class", "pa-4 mt-2");
        __builder.AddAttribute(37, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(38, "div");
            __builder2.AddAttribute(39, "style", "display:flex; gap:12px; align-items:center; flex-wrap:wrap;");
            __builder2.OpenComponent<global::MudBlazor.MudSelect<string>>(40);
            __builder2.AddComponentParameter(41, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(_selectedFile));
            __builder2.AddComponentParameter(42, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnFileChanged)));
            __builder2.AddComponentParameter(43, "Label", "Tag");
            __builder2.AddComponentParameter(44, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(45, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(46, "Style", "min-width:230px;");
            __builder2.AddAttribute(47, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                global::System.Collections.Generic.IEnumerator<global::AlleNo.Server.Infrastructure.LogFileInfo> e = default!;
                try
                {
                    e = _files.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var file = e.Current;
                        __builder3.OpenComponent<global::MudBlazor.MudSelectItem<string>>(48);
                        __builder3.AddComponentParameter(49, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(file.FileName));
                        __builder3.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddContent(51, DayLabel(file.FileName));
                            __builder4.AddContent(52, " (");
                            __builder4.AddContent(53, UiHelpers.FormatBytes(file.SizeBytes));
                            __builder4.AddMarkupContent(54, ")\n                ");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                }
                finally
                {
                    e?.Dispose();
                }
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(55, "\n\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudTextField<string>>(56);
            __builder2.AddComponentParameter(57, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(_search));
            __builder2.AddComponentParameter(58, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string?>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string?>(this, OnSearchChanged)));
            __builder2.AddComponentParameter(59, "Immediate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(60, "Label", "Suchen");
            __builder2.AddComponentParameter(61, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(62, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(63, "Clearable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(64, "Style", "min-width:260px;");
            __builder2.AddComponentParameter(65, "Placeholder", "z. B. Hostname, Paketname, Exit-Code");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(66, "\n\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudSwitch<bool>>(67);
            __builder2.AddComponentParameter(68, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_errorsOnly));
            __builder2.AddComponentParameter(69, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<bool>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, OnErrorsOnlyChanged)));
            __builder2.AddComponentParameter(70, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Error));
            __builder2.AddComponentParameter(71, "Label", "Nur Warnungen und Fehler");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(72, "\n\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudSpacer>(73);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(74, "\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(75);
            __builder2.AddComponentParameter(76, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
            __builder2.AddComponentParameter(77, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder2.AddComponentParameter(78, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-" +
                "1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>"));
            __builder2.AddComponentParameter(79, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CopyAsync)));
            __builder2.AddAttribute(80, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddMarkupContent(81, "\n            Kopieren\n        ");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(82, "\n\n    ");
            __builder2.OpenComponent<global::MudBlazor.MudText>(83);
            __builder2.AddComponentParameter(84, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.button));
            __builder2.AddComponentParameter(85, "Class", "mt-2");
            __builder2.AddComponentParameter(86, "Style", "display:block;");
            __builder2.AddAttribute(87, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddMarkupContent(88, "\n        Datei: ");
                __builder3.OpenElement(89, "code");
                // With no selection, Path.Combine with an empty second part returns just the logs
                // directory.
                __builder3.AddContent(90, System.IO.Path.Combine(Paths.LogsDir, _selectedFile ?? ""));
                __builder3.CloseElement();
                __builder3.AddMarkupContent(91, " —\n        die letzten 14 Tage bleiben erhalten.\n    ");
            }
            ));
            __builder2.CloseComponent();
            // The empty-state checks run in order. No files at all takes priority over a file
            // whose filtered result is empty.
            if (_files.Count == 0)
            {
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(92);
                __builder2.AddComponentParameter(93, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(global::MudBlazor.Severity.Info));
                __builder2.AddComponentParameter(94, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(95, "Class", "mt-3");
                __builder2.AddAttribute(96, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddMarkupContent(97, "\n            Es liegen noch keine Protokolldateien vor.\n        ");
                }
                ));
                __builder2.CloseComponent();
            }
            else if (_lines.Count == 0)
            {
                __builder2.OpenComponent<global::MudBlazor.MudAlert>(98);
                __builder2.AddComponentParameter(99, "Severity", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Severity>(global::MudBlazor.Severity.Info));
                __builder2.AddComponentParameter(100, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(101, "Class", "mt-3");
                __builder2.AddAttribute(102, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddMarkupContent(103, "\n            Keine Zeilen für diese Auswahl.\n        ");
                }
                ));
                __builder2.CloseComponent();
            }
            else
            {
                __builder2.OpenElement(104, "div");
                __builder2.AddAttribute(105, "class", "dc-log mt-3");
                global::System.Collections.Generic.IEnumerator<global::AlleNo.Server.Infrastructure.LogLine> e = default!;
                try
                {
                    e = _lines.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var line = e.Current;
                        __builder2.OpenElement(106, "div");
                        // Lines whose level has no mapped class keep only the base dc-log-line
                        // class.
                        __builder2.AddAttribute(107, "class", "dc-log-line " + LevelClass(line.Level));
                        __builder2.AddContent(108, line.Text);
                        __builder2.CloseElement();
                    }
                }
                finally
                {
                    e?.Dispose();
                }
                __builder2.CloseElement();
            }
        }
        ));
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The first listed file becomes the default selection, so the reader's ordering decides
        // which day opens first. If there are no files, the selection stays null.
        _files = Reader.ListFiles();
        _selectedFile = _files.FirstOrDefault()?.FileName;
        Reload();
        // The timer callback runs on a thread-pool thread, so the reload goes through InvokeAsync
        // to reach the component's dispatcher, and StateHasChanged is called by hand because no UI
        // event triggers a render. The first tick comes 5 seconds after initialization and then
        // every 5 seconds; each tick only checks the flag and does nothing while auto-refresh is
        // off.
        _timer = new System.Threading.Timer(_ =>
        {
            if (_autoRefresh)
            {
                _ = InvokeAsync(() =>
                {
                    Reload();
                    StateHasChanged();
                });
            }
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private void Reload()
    {
        _files = Reader.ListFiles();
        // The selection falls back to the first listed file when the chosen file is no longer in
        // the listing, for example after older days are removed. A null selection is also filled
        // in this way once files appear.
        if (_selectedFile is null || _files.All(f => f.FileName != _selectedFile))
        {
            _selectedFile = _files.FirstOrDefault()?.FileName;
        }
        // The search text and the warnings-and-errors switch are passed to the reader, so _lines
        // already holds only matching lines, at most 500 of them. With no file at all, the list is
        // empty instead of calling the reader.
        _lines = _selectedFile is not null
            ? Reader.ReadTail(_selectedFile, 500, _search, _errorsOnly)
            : Array.Empty<LogLine>();
    }

    /// <summary>
    /// These handlers run as event callbacks, and Blazor re-renders after each one, so they do not
    /// call StateHasChanged themselves.
    /// </summary>
    private void OnFileChanged(string value)
    {
        _selectedFile = value;
        Reload();
    }

    private void OnSearchChanged(string? value)
    {
        // Clearing the field can pass null, which is stored as an empty search string.
        _search = value ?? "";
        Reload();
    }

    private void OnErrorsOnlyChanged(bool value)
    {
        _errorsOnly = value;
        Reload();
    }

    private static string DayLabel(string fileName)
    {
        // The label is built from every ASCII digit in the name. Only a name whose digits make
        // exactly eight characters and parse as yyyyMMdd is shown as a date; any other name is
        // shown unchanged.
        var digits = new string(fileName.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 8 || !DateTime.TryParseExact(digits, "yyyyMMdd", null, DateTimeStyles.None, out var day))
        {
            return fileName;
        }
        // The weekday name and the format follow the current culture of the thread that renders
        // the page.
        return day.ToString("dddd, dd.MM.yyyy");
    }

    /// <summary>
    /// Levels are matched as exact three-letter codes. Fatal is styled like error and verbose like
    /// debug, and any other level gets no extra class.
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

    public void Dispose()
    {
        // Disposing the timer stops further ticks once the page leaves the render tree, so the
        // callback no longer calls InvokeAsync on a component that is gone.
        _timer?.Dispose();
    }
}
