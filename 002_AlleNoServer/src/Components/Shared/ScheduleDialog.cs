/*
 * Drives a Blazor dialog, built in code with MudBlazor, that creates or edits a scheduled job. The
 * parent calls OpenNew or OpenEdit, which load every form field from defaults or from a stored
 * ScheduledJob and then show the dialog. Each control writes straight into a private field. Every
 * render rebuilds a ScheduledJobRequest from those fields, through PreviewSchedule and
 * ScheduleCalculator, to show a summary and the next run times. Save hands the dialog's edit id
 * and that same request to the OnSave callback, while Close and the dialog's own close button only
 * hide it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Icons = MudBlazor.Icons;

namespace AlleNo.Server.Components.Shared;

// Zeitplan-Dialog. Die ScheduleDialogData kommt von außen — der Aufrufer
// gibt sie beim Öffnen mit.
public partial class ScheduleDialog : ComponentBase
{
    // --- Parameter ---

    [Parameter] public EventCallback<ScheduleDialogResult> OnSave { get; set; }

    /// <summary>
    /// When true, the save button is disabled whatever CanSave says, so the parent can block a
    /// second save while one is still running.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    // --- Zustand ---

    private readonly DialogOptions _options = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.Medium,
        FullWidth = true,
    };

    /// <summary>
    /// Passed to MudDialog as Visible. OpenNew, OpenEdit and Close set it, and so does the
    /// VisibleChanged callback when the dialog closes itself.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Null means a new schedule. It picks the dialog title and is returned unchanged in
    /// ScheduleDialogResult, so the receiver can tell a create from an update.
    /// </summary>
    private Guid? _editId;
    private string? _name;
    /// <summary>
    /// Picks which one of plan, package version or script goes into the request. The other ids stay
    /// in their fields, but BuildRequest sends them as null.
    /// </summary>
    private ScheduleWhat _what;
    private Guid? _planId;
    private Guid? _packageId;
    private Guid? _versionId;
    /// <summary>
    /// Items for the version select. They are rebuilt by VersionsOf each time the package changes
    /// or an edit is opened, and the list is empty until a package is chosen.
    /// </summary>
    private IReadOnlyList<PackageVersion> _versions = Array.Empty<PackageVersion>();
    private Guid? _scriptId;
    private ScheduleRecurrence _recurrence = ScheduleRecurrence.Monthly;
    /// <summary>
    /// The field is nullable because the time picker can be cleared; BuildRequest then sends 0
    /// minutes. The default 16:00 becomes 960 minutes.
    /// </summary>
    private TimeSpan? _time = new TimeSpan(16, 0, 0);
    private DateTime? _startDate = DateTime.Today;
    private int _repeatEvery = 1;
    /// <summary>
    /// Replaced as a whole, never changed in place, both by the toggle group's ValuesChanged and by
    /// the preset buttons.
    /// </summary>
    private IEnumerable<DayOfWeek> _weekdays = [DayOfWeek.Monday];
    private MonthlyPattern _monthlyPattern;
    private int _dayOfMonth = 1;
    private int _weekOfMonth = 1;
    private DayOfWeek _monthlyWeekday = DayOfWeek.Monday;
    /// <summary>
    /// Used only when the recurrence is Interval. Its choices come from
    /// ScheduleService.IntervalPresets, and OpenNew resets it to 24.
    /// </summary>
    private int _intervalHours = 24;
    private bool _catchUp;
    private ScheduleTargetMode _targetMode;
    private DeviceKind? _targetKind = DeviceKind.Pc;
    /// <summary>
    /// Readonly and changed in place. The set survives switching target modes, but only Devices
    /// mode puts its ids into the request.
    /// </summary>
    private readonly HashSet<Guid> _targetIds = new();
    /// <summary>
    /// A search text that narrows VisibleDevices. It also limits which devices the "Alle" button
    /// adds.
    /// </summary>
    private string? _deviceFilter;

    // Pakete/Skripte/Pläne und die Gerätewahl.
    private ScheduleDialogData _data = new(
        Array.Empty<Data.Entities.Package>(),
        Array.Empty<Data.Entities.Script>(),
        Array.Empty<PlanListItem>(),
        Array.Empty<DeviceListItem>());

    // --- öffentliche API ---

    // Neuer Zeitplan. 'what' zeigt das passende Panel vor (Plan, Pakete oder
    // Skripte); 'planId' legt den Ablaufplan gleich fest.
    public void OpenNew(ScheduleDialogData data, ScheduleWhat what,
        Guid? planId = null)
    {
        // Every field is reset here so that nothing from an earlier edit leaks into a new
        // schedule. _data is set first because the later lookups read it.
        _data = data;
        _editId = null;
        _what = what;
        _planId = planId;
        _packageId = null;
        _versionId = null;
        _versions = Array.Empty<PackageVersion>();
        _scriptId = null;
        // With a preset plan the name starts as that plan's name, or null if the id is not in
        // data.Plans. Without a plan it stays empty, so OnPackageChanged can still suggest a
        // package name.
        _name = planId is { } id
            ? data.Plans.FirstOrDefault(p => p.Id == id)?.Name
            : null;
        _recurrence = ScheduleRecurrence.Monthly;
        _time = new TimeSpan(16, 0, 0);
        _startDate = DateTime.Today;
        _repeatEvery = 1;
        _weekdays = [DayOfWeek.Monday];
        _monthlyPattern = MonthlyPattern.DayOfMonth;
        _dayOfMonth = 1;
        _weekOfMonth = 1;
        _monthlyWeekday = DayOfWeek.Monday;
        _intervalHours = 24;
        _catchUp = false;
        _targetMode = ScheduleTargetMode.AllDevices;
        _targetKind = DeviceKind.Pc;
        _targetIds.Clear();
        _deviceFilter = null;
        // StateHasChanged is needed because the parent calls this method from outside this
        // component's event handling, so no re-render would happen on its own.
        _open = true;
        StateHasChanged();
    }

    // Bestehenden Zeitplan laden — der Dialog zeigt genau die Gestalt, die
    // gespeichert ist (kein Rundungsverlust, kein frei erfundener Default).
    public void OpenEdit(ScheduleDialogData data, ScheduledJob schedule)
    {
        // _data must be assigned before VersionsOf runs below, because VersionsOf looks the
        // package up in _data.Packages.
        _data = data;
        _editId = schedule.Id;
        _name = schedule.Name;
        _planId = schedule.PlanId;
        _scriptId = schedule.ScriptId;
        // The package id is taken from the PackageVersion navigation, so it is null when the job
        // has no package version or when that navigation was not loaded.
        _packageId = schedule.PackageVersion?.PackageId;
        // The version list is filled before _versionId is set, so the version select has items
        // from the first render.
        _versions = VersionsOf(_packageId);
        _versionId = schedule.PackageVersionId;
        // A plan id wins over a script id, and only a job with neither is treated as a package
        // job.
        _what = schedule.PlanId is not null ? ScheduleWhat.Plan
            : schedule.ScriptId is not null ? ScheduleWhat.Script
            : ScheduleWhat.Package;
        _recurrence = schedule.Recurrence;
        // Stored minutes go back to a time of day; for example, 960 becomes 16:00.
        _time = TimeSpan.FromMinutes(schedule.TimeOfDayMinutes);
        // The stored DateOnly becomes midnight of that day. A job with no start date shows today
        // instead.
        _startDate = schedule.StartDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today;
        // A stored RepeatEvery of 0 or less shows as 1, the same floor that BuildRequest applies.
        _repeatEvery = Math.Max(1, schedule.RepeatEvery);
        // Turns the bit mask back into a day list. Each day in ScheduleCalculator.WeekOrder is
        // kept when its MaskOf bit is set, so the days keep that order.
        _weekdays = [.. ScheduleCalculator.WeekOrder.Where(
            d => (schedule.DaysOfWeekMask & ScheduleCalculator.MaskOf(d)) != 0)];
        _monthlyPattern = schedule.MonthlyPattern;
        // Keeps the day inside the 1–31 range offered by the day select; a stored 0 shows as 1,
        // and 40 as 31.
        _dayOfMonth = Math.Clamp(schedule.DayOfMonth, 1, 31);
        _weekOfMonth = schedule.WeekOfMonth;
        _monthlyWeekday = schedule.MonthlyWeekday;
        _intervalHours = schedule.IntervalHours;
        _catchUp = schedule.CatchUpMissed;
        _targetMode = schedule.TargetMode;
        // Gives the category select a value even when the stored job has none; it only matters if
        // the user switches to category mode.
        _targetKind = schedule.TargetKind ?? DeviceKind.Pc;
        // The shared set is cleared first so devices from an earlier open don't stay selected,
        // then it is filled from the job's targets.
        _targetIds.Clear();
        foreach (var target in schedule.Targets)
            _targetIds.Add(target.DeviceId);
        _deviceFilter = null;
        _open = true;
        StateHasChanged();
    }

    /// <summary>
    /// Only hides the dialog; no field is reset. The next OpenNew or OpenEdit loads them again.
    /// </summary>
    public void Close()
    {
        _open = false;
        StateHasChanged();
    }

    // --- Darstellung ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The render tree is built by hand, so each call site has a fixed sequence number that
        // Blazor uses to match elements between renders; these numbers must stay constant
        // literals.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _options);
        builder.AddComponentParameter(2, "Class", "dc-schedule-dialog");
        builder.AddComponentParameter(3, "Visible", _open);
        builder.AddComponentParameter(4, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => { _open = value; }));
        // The casts turn method groups into RenderFragment, so the three parts are rendered lazily
        // by MudDialog.
        builder.AddComponentParameter(5, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(6, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(7, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        // The title follows _editId: null shows the create title, any id shows the edit title.
        builder.AddComponentParameter(2, "ChildContent",
            TextFragment(_editId is null ? "Zeitplan anlegen" : "Zeitplan bearbeiten"));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", "Name");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        // Immediate writes _name on every keystroke, so the summary and OnPackageChanged's
        // empty-name check see the current text.
        builder.AddComponentParameter(3, "Immediate", true);
        builder.AddComponentParameter(4, "MaxLength", 120);
        builder.AddComponentParameter(5, "Placeholder", "z. B. Monatliche Wartung");
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddComponentParameter(7, "Value", _name);
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { _name = value; }));
        builder.CloseComponent();
        // The three sections render in order: what runs, when it runs, and for whom.
        builder.AddContent(9, RenderWhatSection);
        builder.AddContent(10, RenderWhenSection);
        builder.AddContent(11, RenderTargetSection);
    }

    // Was: Ablaufplan, Paket oder Skript.
    private void RenderWhatSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-sched-section");
        builder.AddMarkupContent(2, "<div class=\"dc-sched-label\">Was</div>");
        builder.AddContent(3, ChoiceGroup(_what, OnWhatChanged,
            IconToggleItem(ScheduleWhat.Plan, Icons.Material.Filled.AccountTree, "Ablaufplan"),
            IconToggleItem(ScheduleWhat.Package, Icons.Material.Filled.Inventory2, "Paket"),
            IconToggleItem(ScheduleWhat.Script, Icons.Material.Filled.Terminal, "Skript")));
        // Script is the default branch, so any _what other than Plan or Package shows the script
        // select.
        switch (_what)
        {
            case ScheduleWhat.Plan:
                builder.AddContent(4, GuidSelect("Ablaufplan", _planId, value => _planId = value,
                    _data.Plans.Select(p => (p.Id, p.Name))));
                // With no plans at all, a hint is shown under the select so the empty list is
                // explained.
                if (_data.Plans.Count == 0)
                    builder.AddContent(5, Hint("Noch kein Ablaufplan angelegt."));
                break;
            case ScheduleWhat.Package:
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "dc-sched-grid");
                // The package select uses OnPackageChanged instead of a plain setter, because a
                // new package must also reload the versions and pick one.
                builder.AddContent(8, GuidSelect("Paket", _packageId, OnPackageChanged,
                    _data.Packages.Select(p => (p.Id, p.Name))));
                builder.AddContent(9, GuidSelect("Version", _versionId, value => _versionId = value,
                    _versions.Select(v => (v.Id, v.Version)), disabled: _versions.Count == 0));
                builder.CloseElement();
                break;
            default:
                builder.AddContent(10, GuidSelect("Skript", _scriptId, value => _scriptId = value,
                    _data.Scripts.Select(s => (s.Id, s.Name))));
                break;
        }
        builder.CloseElement();
    }

    // Wann: Wiederholung, Uhrzeit, Datum und die Vorschau.
    private void RenderWhenSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-sched-section");
        builder.AddMarkupContent(2, "<div class=\"dc-sched-label\">Wann</div>");
        builder.AddContent(3, ChoiceGroup(_recurrence, value => _recurrence = value,
            TextToggleItem(ScheduleRecurrence.Once, "Einmalig"),
            TextToggleItem(ScheduleRecurrence.Daily, "Täglich"),
            TextToggleItem(ScheduleRecurrence.Weekly, "Wöchentlich"),
            TextToggleItem(ScheduleRecurrence.Monthly, "Monatlich"),
            TextToggleItem(ScheduleRecurrence.Interval, "Fester Abstand")));
        // Interval mode shows only the interval choice. Time, date, repeat count, weekday, monthly
        // and catch-up controls are hidden, and BuildRequest also sends no StartDate for it.
        if (_recurrence == ScheduleRecurrence.Interval)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "dc-sched-grid");
            builder.OpenComponent<MudSelect<int>>(6);
            builder.AddComponentParameter(7, "Label", "Abstand");
            builder.AddComponentParameter(8, "Variant", Variant.Outlined);
            builder.AddComponentParameter(9, "Dense", true);
            builder.AddComponentParameter(10, "Value", _intervalHours);
            builder.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => { _intervalHours = value; }));
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(options =>
            {
                // Each preset is an hours value with its label; the select writes the hours
                // straight into _intervalHours.
                foreach (var (hours, label) in ScheduleService.IntervalPresets)
                {
                    options.OpenComponent<MudSelectItem<int>>(0);
                    options.AddComponentParameter(1, "Value", hours);
                    options.AddComponentParameter(2, "ChildContent", TextFragment(label));
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dc-sched-grid");
            builder.OpenComponent<MudTimePicker>(15);
            builder.AddComponentParameter(16, "Label", "Uhrzeit");
            builder.AddComponentParameter(17, "AmPm", false);
            builder.AddComponentParameter(18, "Editable", true);
            builder.AddComponentParameter(19, "Variant", Variant.Outlined);
            builder.AddComponentParameter(20, "TimeEditMode", TimeEditMode.Normal);
            // The picker steps minutes by 5, but Editable lets the user type any minute, and that
            // minute is kept as typed.
            builder.AddComponentParameter(21, "MinuteSelectionStep", 5);
            builder.AddComponentParameter(22, "Time", _time);
            builder.AddComponentParameter(23, "TimeChanged",
                EventCallback.Factory.Create<TimeSpan?>(this, value => { _time = value; }));
            builder.CloseComponent();
            // A one-time run shows only a date. Every repeating mode shows a repeat count plus a
            // "valid from" date, and both pickers write the same _startDate.
            if (_recurrence == ScheduleRecurrence.Once)
            {
                builder.AddContent(24, StartDatePicker("Datum"));
            }
            else
            {
                builder.OpenComponent<MudNumericField<int>>(25);
                builder.AddComponentParameter(26, "Label", RepeatLabel);
                builder.AddComponentParameter(27, "Variant", Variant.Outlined);
                builder.AddComponentParameter(28, "Min", 1);
                // RepeatMax caps the count at 365 for daily, 52 for weekly and 24 otherwise; Once
                // never reaches this field.
                builder.AddComponentParameter(29, "Max", RepeatMax);
                builder.AddComponentParameter(30, "Value", _repeatEvery);
                builder.AddComponentParameter(31, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => { _repeatEvery = value; }));
                builder.CloseComponent();
                builder.AddContent(32, StartDatePicker("Gültig ab"));
            }
            builder.CloseElement();
            // The weekday and monthly blocks appear only for their own recurrence, but their
            // fields are still sent in every request.
            if (_recurrence == ScheduleRecurrence.Weekly)
                builder.AddContent(33, RenderWeekly);
            if (_recurrence == ScheduleRecurrence.Monthly)
                builder.AddContent(34, RenderMonthly);
            builder.OpenComponent<MudCheckBox<bool>>(35);
            builder.AddComponentParameter(36, "Dense", true);
            builder.AddComponentParameter(37, "Class", "mt-1");
            builder.AddComponentParameter(38, "Label", "Verpasste Termine nachholen, wenn der Server zu der Zeit aus war");
            builder.AddComponentParameter(39, "Value", _catchUp);
            builder.AddComponentParameter(40, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => { _catchUp = value; }));
            builder.CloseComponent();
        }
        // The preview is rebuilt on each render from the current fields, so every change of a
        // control shows up in it at once.
        builder.AddContent(41, RenderPreview);
        builder.CloseElement();
    }

    private void RenderWeekly(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-sched-row");
        builder.OpenComponent<MudToggleGroup<DayOfWeek>>(2);
        // Multi-select binds Values, not Value; the whole new selection arrives in
        // OnWeekdaysChanged.
        builder.AddComponentParameter(3, "Values", _weekdays);
        builder.AddComponentParameter(4, "ValuesChanged",
            EventCallback.Factory.Create<IEnumerable<DayOfWeek>>(this, OnWeekdaysChanged));
        builder.AddComponentParameter(5, "SelectionMode", SelectionMode.MultiSelection);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "Size", Size.Small);
        builder.AddComponentParameter(8, "CheckMark", false);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(items =>
        {
            // The toggle buttons follow ScheduleCalculator.WeekOrder, the same order used when
            // decoding masks.
            foreach (var day in ScheduleCalculator.WeekOrder)
                items.AddContent(0, TextToggleItem(day, ScheduleCalculator.WeekdayShortName(day)));
        }));
        builder.CloseComponent();
        // The preset buttons pass fixed masks to SetWeekdays, which keeps each day whose MaskOf
        // bit is set in the mask.
        builder.AddContent(10, SmallButton("Werktags", () => SetWeekdays(62)));
        builder.AddContent(11, SmallButton("Alle", () => SetWeekdays(127)));
        builder.CloseElement();
    }

    private void RenderMonthly(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudRadioGroup<MonthlyPattern>>(0);
        builder.AddComponentParameter(1, "Class", "dc-sched-monthly");
        builder.AddComponentParameter(2, "Value", _monthlyPattern);
        builder.AddComponentParameter(3, "ValueChanged",
            EventCallback.Factory.Create<MonthlyPattern>(this, value => { _monthlyPattern = value; }));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(rows =>
        {
            rows.OpenElement(0, "div");
            rows.AddAttribute(1, "class", "dc-sched-row");
            rows.AddContent(2, Radio(MonthlyPattern.DayOfMonth, "am"));
            // Changing the day also switches the radio to DayOfMonth through OnDayOfMonthChanged,
            // so the user does not have to click the radio first.
            rows.AddContent(3, MiniSelect(_dayOfMonth, OnDayOfMonthChanged, "dc-sched-mini",
                Enumerable.Range(1, 31).Select(day => (day, $"{day}."))));
            rows.AddMarkupContent(4, "<span class=\"dc-sched-text\">Tag des Monats</span>");
            rows.CloseElement();

            rows.OpenElement(5, "div");
            rows.AddAttribute(6, "class", "dc-sched-row");
            rows.AddContent(7, Radio(MonthlyPattern.LastDayOfMonth, "am letzten Tag des Monats"));
            rows.CloseElement();

            rows.OpenElement(8, "div");
            rows.AddAttribute(9, "class", "dc-sched-row");
            rows.AddContent(10, Radio(MonthlyPattern.NthWeekday, "am"));
            rows.AddContent(11, MiniSelect(_weekOfMonth, OnWeekOfMonthChanged, "dc-sched-mini dc-sched-mini-wide",
                new[] { 1, 2, 3, 4, -1 }.Select(week => (week, ScheduleCalculator.OrdinalText(week)))));
            rows.AddContent(12, MiniSelect(_monthlyWeekday, OnMonthlyWeekdayChanged, "dc-sched-mini dc-sched-mini-wide",
                ScheduleCalculator.WeekOrder.Select(day => (day, ScheduleCalculator.WeekdayName(day)))));
            rows.CloseElement();
        }));
        builder.CloseComponent();
        // For day-of-month values above 28 a hint appears; for example, choosing 31 warns that
        // shorter months run on their last day.
        if (_monthlyPattern == MonthlyPattern.DayOfMonth && _dayOfMonth > 28)
            builder.AddContent(5, Hint($"Monate ohne den {_dayOfMonth}. Tag laufen am letzten Tag des Monats."));
    }

    private void RenderPreview(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-sched-preview");
        // The preview block shows Summary in bold and PreviewText below it.
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.EventRepeat);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.CloseComponent();
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "b");
        builder.AddContent(7, Summary);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dc-sched-preview-next");
        builder.AddContent(10, PreviewText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // Für wen: alle PCs, eine Kategorie oder ausgewählte PCs.
    private void RenderTargetSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-sched-section");
        builder.AddMarkupContent(2, "<div class=\"dc-sched-label\">Für wen</div>");
        builder.AddContent(3, ChoiceGroup(_targetMode, value => _targetMode = value,
            TextToggleItem(ScheduleTargetMode.AllDevices, "Alle PCs"),
            TextToggleItem(ScheduleTargetMode.Kind, "Eine Kategorie"),
            TextToggleItem(ScheduleTargetMode.Devices, "Ausgewählte PCs")));
        // All-devices mode needs no input, so it shows only a hint. Category mode shows a select,
        // and Devices mode shows the device picker.
        if (_targetMode == ScheduleTargetMode.AllDevices)
        {
            builder.AddContent(4, Hint("Alle freigegebenen PCs — auch solche, die erst später dazukommen."));
        }
        else if (_targetMode == ScheduleTargetMode.Kind)
        {
            builder.OpenComponent<MudSelect<DeviceKind?>>(5);
            builder.AddComponentParameter(6, "Label", "Kategorie");
            builder.AddComponentParameter(7, "Variant", Variant.Outlined);
            builder.AddComponentParameter(8, "Dense", true);
            builder.AddComponentParameter(9, "Style", "max-width:260px;");
            builder.AddComponentParameter(10, "Value", _targetKind);
            builder.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<DeviceKind?>(this, value => { _targetKind = value; }));
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(options =>
            {
                // Only these three kinds can be picked here, and the select writes a nullable kind
                // into _targetKind.
                var kinds = new (DeviceKind Kind, string Text)[]
                {
                    (DeviceKind.Pc, "Nur PCs"),
                    (DeviceKind.Laptop, "Nur Laptops"),
                    (DeviceKind.Server, "Nur Server"),
                };
                foreach (var (kind, text) in kinds)
                {
                    options.OpenComponent<MudSelectItem<DeviceKind?>>(0);
                    options.AddComponentParameter(1, "Value", kind);
                    options.AddComponentParameter(2, "ChildContent", TextFragment(text));
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(13, RenderDevicePicker);
        }
        builder.CloseElement();
    }

    private void RenderDevicePicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-sched-row");
        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Placeholder", "PC suchen …");
        builder.AddComponentParameter(4, "Immediate", true);
        builder.AddComponentParameter(5, "Adornment", Adornment.Start);
        builder.AddComponentParameter(6, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Margin", Margin.Dense);
        builder.AddComponentParameter(9, "Style", "max-width:240px;");
        builder.AddComponentParameter(10, "Value", _deviceFilter);
        builder.AddComponentParameter(11, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { _deviceFilter = value; }));
        builder.CloseComponent();
        // "Alle" adds only the devices the filter lets through, while "Keine" clears the whole
        // set, hidden devices included.
        builder.AddContent(12, SmallButton("Alle", SelectAllVisible));
        builder.AddContent(13, SmallButton("Keine", () => _targetIds.Clear()));
        builder.OpenComponent<MudSpacer>(14);
        builder.CloseComponent();
        // The count is over the whole set, so it can include selected devices that the current
        // filter hides.
        builder.AddContent(15, Hint($"{_targetIds.Count} ausgewählt"));
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "dc-sched-devices");
        foreach (var device in VisibleDevices)
        {
            // The id is copied into a local so each checkbox callback captures its own device.
            var deviceId = device.Id;
            builder.OpenComponent<MudCheckBox<bool>>(18);
            builder.AddComponentParameter(19, "Dense", true);
            // The checkbox state comes from the set, not from the checkbox, so it stays right
            // after filtering or after the "Alle" and "Keine" buttons.
            builder.AddComponentParameter(20, "Value", _targetIds.Contains(deviceId));
            builder.AddComponentParameter(21, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, selected => ToggleDevice(deviceId, selected)));
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenElement(0, "span");
                label.AddAttribute(1, "class", "dc-clip");
                label.AddAttribute(2, "style", "--dc-clip-w:240px;");
                label.AddAttribute(3, "title", device.Name);
                label.AddContent(4, device.Name);
                label.CloseElement();
                // The owner is rendered as a second line only when it has visible text.
                if (!string.IsNullOrWhiteSpace(device.Owner))
                {
                    label.OpenElement(5, "span");
                    label.AddAttribute(6, "class", "dc-inline-sub");
                    label.AddContent(7, device.Owner);
                    label.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(2, "ChildContent", TextFragment("Abbrechen"));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "StartIcon", Icons.Material.Filled.Save);
        // Saving is blocked while Busy is true or while CanSave returns false.
        builder.AddComponentParameter(7, "Disabled", Busy || !CanSave);
        builder.AddComponentParameter(8, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddComponentParameter(9, "ChildContent", TextFragment("Speichern"));
        builder.CloseComponent();
    }

    // --- Bausteine ---

    private static RenderFragment TextFragment(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// A caption-sized text, used for notes under controls and for the selection count.
    /// </summary>
    private static RenderFragment Hint(string text) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        builder.AddComponentParameter(2, "Class", "dc-kpi-hint");
        builder.AddComponentParameter(3, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    };

    // Einzelauswahl als Umschaltgruppe (Was, Wann, Für wen).
    private RenderFragment ChoiceGroup<T>(T value, Action<T> changed, params RenderFragment[] items) => builder =>
    {
        builder.OpenComponent<MudToggleGroup<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<T>(this, changed));
        builder.AddComponentParameter(3, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "Size", Size.Small);
        builder.AddComponentParameter(6, "CheckMark", false);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
        {
            // Each item gets sequence 0 here; the items are passed in a fixed order, so their
            // positions stay the same between renders.
            foreach (var item in items)
                content.AddContent(0, item);
        }));
        builder.CloseComponent();
    };

    private static RenderFragment TextToggleItem<T>(T value, string text) => builder =>
    {
        builder.OpenComponent<MudToggleItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Text", text);
        builder.CloseComponent();
    };

    private static RenderFragment IconToggleItem<T>(T value, string icon, string text) => builder =>
    {
        builder.OpenComponent<MudToggleItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        // The bool argument of the item template is ignored, so the icon and text look the same
        // whether or not the item is selected.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment<bool>)(_ => content =>
        {
            content.OpenComponent<MudIcon>(0);
            content.AddComponentParameter(1, "Icon", icon);
            content.AddComponentParameter(2, "Size", Size.Small);
            content.AddComponentParameter(3, "Class", "mr-2");
            content.CloseComponent();
            content.AddContent(4, text);
        }));
        builder.CloseComponent();
    };

    private RenderFragment GuidSelect(string label, Guid? value, Action<Guid?> changed,
        IEnumerable<(Guid Id, string Text)> items, bool disabled = false) => builder =>
    {
        // A nullable Guid select fed with (id, text) pairs, shared by the plan, package, version
        // and script choices.
        builder.OpenComponent<MudSelect<Guid?>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Disabled", disabled);
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, changed));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var item in items)
            {
                options.OpenComponent<MudSelectItem<Guid?>>(0);
                options.AddComponentParameter(1, "Value", item.Id);
                options.AddComponentParameter(2, "ChildContent", TextFragment(item.Text));
                options.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    // Kleine Auswahl innerhalb der Monatszeilen.
    private RenderFragment MiniSelect<T>(T value, Action<T> changed, string cssClass,
        IEnumerable<(T Value, string Text)> items) => builder =>
    {
        // A generic select used in the monthly rows. Its change handler also switches the monthly
        // pattern to the row it belongs to.
        builder.OpenComponent<MudSelect<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<T>(this, changed));
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Class", cssClass);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(options =>
        {
            foreach (var item in items)
            {
                options.OpenComponent<MudSelectItem<T>>(0);
                options.AddComponentParameter(1, "Value", item.Value);
                options.AddComponentParameter(2, "ChildContent", TextFragment(item.Text));
                options.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private static RenderFragment Radio(MonthlyPattern value, string text) => builder =>
    {
        // A radio option for one monthly pattern inside the MudRadioGroup.
        builder.OpenComponent<MudRadio<MonthlyPattern>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    };

    private RenderFragment StartDatePicker(string label) => builder =>
    {
        // Both date labels use this picker, so they read and write the same _startDate.
        builder.OpenComponent<MudDatePicker>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Editable", true);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "DateFormat", "dd.MM.yyyy");
        builder.AddComponentParameter(5, "FirstDayOfWeek", DayOfWeek.Monday);
        builder.AddComponentParameter(6, "Date", _startDate);
        builder.AddComponentParameter(7, "DateChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => { _startDate = value; }));
        builder.CloseComponent();
    };

    private RenderFragment SmallButton(string text, Action onClick) => builder =>
    {
        // Wraps a plain Action in an EventCallback bound to this component, so the component
        // re-renders after the click, as the selection count needs.
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(4, "ChildContent", TextFragment(text));
        builder.CloseComponent();
    };

    // --- Anzeige ---

    private string RepeatLabel => _recurrence switch
    {
        ScheduleRecurrence.Daily => "Alle … Tage",
        ScheduleRecurrence.Weekly => "Alle … Wochen",
        _ => "Alle … Monate",
    };

    /// <summary>
    /// This limit is passed to the numeric field as Max; BuildRequest itself only enforces the
    /// minimum of 1.
    /// </summary>
    private int RepeatMax => _recurrence switch
    {
        ScheduleRecurrence.Daily => 365,
        ScheduleRecurrence.Weekly => 52,
        _ => 24,
    };

    // Sichtbare Geräte: die wählbaren PCs plus die schon ausgewählten
    // (ausgemusterte/zusammengeführte kann man zum Entfernen sehen).
    private IEnumerable<DeviceListItem> VisibleDevices =>
        _data.Devices.Where(d => ScheduleUi.IsSelectable(d) ||
                                 _targetIds.Contains(d.Id))
            .Where(d => string.IsNullOrWhiteSpace(_deviceFilter)
                        || d.Name.Contains(_deviceFilter, StringComparison.OrdinalIgnoreCase)
                        || d.Hostname.Contains(_deviceFilter, StringComparison.OrdinalIgnoreCase)
                        || (d.Owner?.Contains(_deviceFilter, StringComparison.OrdinalIgnoreCase) ?? false));

    // Die Anfrage, wie sie gespeichert würde.
    private ScheduledJobRequest BuildRequest() => new()
    {
        Name = _name ?? "",
        PlanId = _what == ScheduleWhat.Plan ? _planId : null,
        PackageVersionId = _what == ScheduleWhat.Package ? _versionId : null,
        ScriptId = _what == ScheduleWhat.Script ? _scriptId : null,
        TargetMode = _targetMode,
        TargetKind = _targetMode == ScheduleTargetMode.Kind ? _targetKind : null,
        TargetDeviceIds = _targetMode == ScheduleTargetMode.Devices
            ? _targetIds.ToArray()
            : Array.Empty<Guid>(),
        Recurrence = _recurrence,
        IntervalHours = _intervalHours,
        TimeOfDayMinutes = (int)(_time ?? TimeSpan.Zero).TotalMinutes,
        RepeatEvery = Math.Max(1, _repeatEvery),
        DaysOfWeekMask = _weekdays.Aggregate(0, (mask, day) => mask | ScheduleCalculator.MaskOf(day)),
        MonthlyPattern = _monthlyPattern,
        DayOfMonth = _dayOfMonth,
        WeekOfMonth = _weekOfMonth,
        MonthlyWeekday = _monthlyWeekday,
        StartDate = _recurrence is not ScheduleRecurrence.Interval && _startDate is { } start
            ? DateOnly.FromDateTime(start) : null,
        CatchUpMissed = _catchUp,
    };

    // Zeitplan für Vorschau und Beschreibung — ungespeichert, nur Anzeige.
    private ScheduledJob PreviewSchedule()
    {
        // The preview is built from BuildRequest, so the summary and run times match exactly what
        // Save would send.
        var request = BuildRequest();
        return new ScheduledJob
        {
            Name = request.Name,
            Recurrence = request.Recurrence,
            IntervalHours = request.IntervalHours,
            TimeOfDayMinutes = request.TimeOfDayMinutes,
            StartDate = request.StartDate ?? DateOnly.FromDateTime(DateTime.Today),
            RepeatEvery = request.RepeatEvery,
            DaysOfWeekMask = request.DaysOfWeekMask,
            MonthlyPattern = request.MonthlyPattern,
            DayOfMonth = request.DayOfMonth,
            WeekOfMonth = request.WeekOfMonth,
            MonthlyWeekday = request.MonthlyWeekday,
            TargetMode = request.TargetMode,
            TargetKind = request.TargetKind,
            Targets = _targetIds.Select(id => new ScheduleTarget { DeviceId = id }).ToList(),
        };
    }

    private string Summary
    {
        get
        {
            var schedule = PreviewSchedule();
            // The schedule text and the target text are joined with " · ", both worded by
            // ScheduleCalculator.
            return ScheduleCalculator.Describe(schedule) + " · "
                   + ScheduleCalculator.DescribeTarget(schedule);
        }
    }

    private string PreviewText
    {
        get
        {
            // Interval has no fixed time to preview, and a weekly plan with no weekday has no
            // runs, so both return a fixed text before the calculator is called.
            if (_recurrence == ScheduleRecurrence.Interval)
                return "Erster Lauf direkt nach dem Speichern, danach im gewählten Abstand.";
            if (_recurrence == ScheduleRecurrence.Weekly && !_weekdays.Any())
                return "Bitte mindestens einen Wochentag wählen.";
            // Vorschau in Ortszeit des Servers (zentrale Zeitlogik).
            var next = ScheduleCalculator.NextOccurrencesUtc(
                PreviewSchedule(), DateTime.UtcNow, TimeZoneInfo.Local, 3);
            // No upcoming times, as with a one-time date and time already past, gives the
            // past-date message.
            if (next.Count == 0)
                return "Dieser Termin liegt in der Vergangenheit.";
            // One result reads as "Termin", two or three as "Nächste Termine"; the times are
            // joined with " · ".
            var heading = next.Count == 1 ? "Termin" : "Nächste Termine";
            return heading + ": " + string.Join(" · ",
                next.Select(ScheduleUi.FormatLocal));
        }
    }

    // --- Struktur ---

    private void OnWhatChanged(ScheduleWhat what)
    {
        // Only the selection changes. The other ids stay in their fields, so switching back shows
        // the earlier choice, and BuildRequest drops them on save.
        _what = what;
    }

    // Versionen, die für einen neuen Lauf wählbar sind (aktiv und nicht
    // gelöscht), neueste zuerst.
    private IReadOnlyList<PackageVersion> VersionsOf(Guid? packageId)
    {
        // A null or unknown packageId matches nothing, and the method returns an empty list
        // instead of null.
        var package = _data.Packages.FirstOrDefault(p => p.Id == packageId);
        return package?.Versions
                   .Where(v => v is { IsEnabled: true, IsDeleted: false })
                   .OrderByDescending(v => v.VersionNormalized)
                   .ToList()
               ?? new List<PackageVersion>();
    }

    /// <summary>
    /// Picking a package preselects the first, and so newest, usable version. If the package has no
    /// usable version, the version becomes null.
    /// </summary>
    private void OnPackageChanged(Guid? packageId)
    {
        _packageId = packageId;
        _versions = VersionsOf(packageId);
        _versionId = _versions.FirstOrDefault()?.Id;
        // Vorschlag: weil der Standardname noch unberührt ist (leer nach dem
        // Öffnen) — sobald man tippt, bleibt der eigene Name unangetastet.
        if (string.IsNullOrWhiteSpace(_name))
            _name = _data.Packages.FirstOrDefault(p => p.Id == packageId)?.Name;
    }

    // Wochentage: das Set wird beim Bedienen komplett neu gegeben.
    private void OnWeekdaysChanged(IEnumerable<DayOfWeek>? days)
    {
        // A null selection from the toggle group becomes an empty list, which the preview then
        // reports as missing weekdays.
        _weekdays = days?.ToList() ?? new List<DayOfWeek>();
    }

    private void SetWeekdays(int mask)
    {
        // Keeps each day of WeekOrder whose MaskOf bit is set in the given mask, so the day list
        // always stays in week order.
        _weekdays = ScheduleCalculator.WeekOrder
            .Where(d => (mask & ScheduleCalculator.MaskOf(d)) != 0).ToList();
    }

    private void OnDayOfMonthChanged(int day)
    {
        _dayOfMonth = day;
        // Choosing a day also selects the day-of-month radio.
        _monthlyPattern = MonthlyPattern.DayOfMonth;
    }

    private void OnWeekOfMonthChanged(int week)
    {
        _weekOfMonth = week;
        // Choosing a week number also selects the nth-weekday radio; the weekday handler below
        // does the same.
        _monthlyPattern = MonthlyPattern.NthWeekday;
    }

    private void OnMonthlyWeekdayChanged(DayOfWeek day)
    {
        _monthlyWeekday = day;
        _monthlyPattern = MonthlyPattern.NthWeekday;
    }

    // Geräteliste: einzelne Geräte an- und abwählen.
    private void ToggleDevice(Guid deviceId, bool selected)
    {
        // The device set ignores duplicate adds and removals of ids it does not hold, so repeated
        // toggles cannot corrupt the selection.
        if (selected)
            _targetIds.Add(deviceId);
        else
            _targetIds.Remove(deviceId);
    }

    // Alle sichtbaren Geräte zusätzlich zur bestehenden Auswahl wählen.
    private void SelectAllVisible()
    {
        // Adds every device the current filter shows to the existing selection and removes none.
        foreach (var device in VisibleDevices)
            _targetIds.Add(device.Id);
    }

    /// <summary>
    /// Passes _editId and a freshly built request to the parent; the returned Task lets the caller
    /// await the parent's save handler.
    /// </summary>
    private Task SaveAsync() => OnSave.InvokeAsync(new ScheduleDialogResult(_editId, BuildRequest()));
}
