/*
 * Edits one PC's owner, display name, note, category and remote-consent flag in a MudBlazor dialog
 * whose render tree is built by hand. A parent first calls Open with the current values, which
 * copies them into private fields and shows the dialog. Each input binds two ways to its field
 * through a Value/ValueChanged pair, so edits stay local until Save hands all fields to OnSave as
 * one DeviceEditResult. Cancel and Close only hide the dialog, and the next Open overwrites every
 * field, so leftover edits never carry over.
 */
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Dialog zum Bearbeiten von Besitzer, Anzeigename und Notiz eines PCs.
/// </summary>
public class DeviceEditDialog : ComponentBase
{
    /// <summary>
    /// Created once and handed to MudDialog on every render, so the Options parameter keeps the
    /// same instance between renders.
    /// </summary>
    private readonly DialogOptions _options = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.Small,
        FullWidth = true
    };

    /// <summary>
    /// Backs the dialog's Visible parameter and is set by Open, Close, Cancel and the dialog's own
    /// VisibleChanged callback.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Cannot be edited in the dialog; it is only carried from Open into the DeviceEditResult so
    /// the caller knows which PC the edits belong to.
    /// </summary>
    private Guid _deviceId;
    /// <summary>
    /// Shown in the title only and never part of the result.
    /// </summary>
    private string _hostname = "";
    /// <summary>
    /// These fields are the working copy that the inputs edit; a null passed to Open stays null
    /// unless the user types something.
    /// </summary>
    private string? _owner;
    private string? _displayName;
    private string? _notes;
    private DeviceKind _kind;
    private bool _requireRemoteConsent;

    /// <summary>
    /// Wird aufgerufen, sobald der Administrator Dialog bestätigt hat.
    /// </summary>
    [Parameter]
    public EventCallback<DeviceEditResult> OnSave { get; set; }

    /// <summary>
    /// Sperrt den Speichern-Knopf, solange gespeichert wird.
    /// </summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// Vorhandene Werte in den Dialog laden und ihn öffnen.
    /// </summary>
    /// <param name="deviceId">PC-Id.</param>
    /// <param name="hostname">Betriebssystem-Hostname des PCs.</param>
    /// <param name="owner">Bisheriger Besitzer (oder null).</param>
    /// <param name="displayName">Bisheriger Anzeigename (oder null).</param>
    /// <param name="notes">Bisherige Notiz (oder null).</param>
    /// <param name="kind">Bisherige Kategorie.</param>
    /// <param name="requireRemoteConsent">Bisherige Fernwartungs-Einstellung.</param>
    public void Open(Guid deviceId, string hostname, string? owner, string? displayName, string? notes,
        DeviceKind kind = DeviceKind.Unknown, bool requireRemoteConsent = false)
    {
        _deviceId = deviceId;
        _hostname = hostname;
        _owner = owner;
        _displayName = displayName;
        _notes = notes;
        // When the caller omits kind and consent they reset to Unknown and false rather than
        // keeping the values from an earlier Open.
        _kind = kind;
        _requireRemoteConsent = requireRemoteConsent;
        _open = true;
        // Open is a plain method call rather than a component event, so this re-render is what
        // passes Visible = true to MudDialog.
        StateHasChanged();
    }

    /// <summary>
    /// Den Dialog ohne Speichern schließen.
    /// </summary>
    public void Close()
    {
        // Edited values stay in the fields but are reported nowhere, and the next Open replaces
        // them.
        _open = false;
        StateHasChanged();
    }

    /// <summary>
    /// The sequence numbers are fixed literals per call site; Blazor's diff uses them to match
    /// frames between renders, so each number should stay tied to its call when the tree is edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _options);
        builder.AddComponentParameter(2, "Visible", _open);
        // Keeps _open in step when MudDialog changes its own visibility, for example through the
        // close button enabled in _options; without it the next render would pass the stale value
        // back.
        builder.AddComponentParameter(3, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => _open = value));

        builder.AddAttribute(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(5);
            title.AddComponentParameter(6, "Typo", Typo.h6);
            title.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
            {
                // The fixed prefix goes in as markup, while AddContent emits the hostname as
                // encoded text, so its characters are never parsed as HTML.
                text.AddMarkupContent(8, "PC bearbeiten – ");
                text.AddContent(9, _hostname);
            }));
            title.CloseComponent();
        }));

        builder.AddAttribute(10, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(11);
            content.AddComponentParameter(12, "Label", "Besitzer");
            // Owner gets the focus when the dialog opens; owner and display name are capped at 120
            // characters, and the note field has no limit here.
            content.AddComponentParameter(13, "AutoFocus", true);
            content.AddComponentParameter(14, "MaxLength", 120);
            content.AddComponentParameter(15, "Variant", Variant.Outlined);
            content.AddComponentParameter(16, "Class", "mb-3");
            content.AddComponentParameter(17, "Adornment", Adornment.Start);
            content.AddComponentParameter(18, "AdornmentIcon", Icons.Material.Filled.Person);
            content.AddComponentParameter(19, "HelperText", "Name des Benutzers, dem dieser PC zugeordnet ist.");
            // Every input follows this pattern: Value shows the field, ValueChanged writes the
            // input back, and because the callback targets this component it re-renders
            // afterwards.
            content.AddComponentParameter(20, "Value", _owner);
            content.AddComponentParameter(21, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _owner = value));
            content.CloseComponent();

            content.OpenComponent<MudSelect<DeviceKind>>(23);
            content.AddComponentParameter(24, "Label", "Kategorie");
            content.AddComponentParameter(25, "Class", "mb-3");
            content.AddComponentParameter(26, "HelperText", "Dient als Zielfilter, z. B. Aufträge nur für Laptops.");
            content.AddComponentParameter(27, "Value", _kind);
            content.AddComponentParameter(28, "ValueChanged",
                EventCallback.Factory.Create<DeviceKind>(this, value => _kind = value));
            content.AddAttribute(29, "ChildContent", (RenderFragment)(items =>
            {
                // These four items are the only choices the select offers; any DeviceKind value
                // not listed can still arrive through Open and is returned unchanged, but cannot
                // be picked.
                items.OpenComponent<MudSelectItem<DeviceKind>>(30);
                items.AddComponentParameter(31, "Value", DeviceKind.Unknown);
                items.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "Nicht eingeordnet")));
                items.CloseComponent();

                items.OpenComponent<MudSelectItem<DeviceKind>>(35);
                items.AddComponentParameter(36, "Value", DeviceKind.Desktop);
                items.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, "PC (fester Arbeitsplatz)")));
                items.CloseComponent();

                items.OpenComponent<MudSelectItem<DeviceKind>>(40);
                items.AddComponentParameter(41, "Value", DeviceKind.Laptop);
                items.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, "Laptop")));
                items.CloseComponent();

                items.OpenComponent<MudSelectItem<DeviceKind>>(45);
                items.AddComponentParameter(46, "Value", DeviceKind.Server);
                items.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, "Server")));
                items.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(50);
            content.AddComponentParameter(51, "Label", "Anzeigename");
            content.AddComponentParameter(52, "MaxLength", 120);
            content.AddComponentParameter(53, "Variant", Variant.Outlined);
            content.AddComponentParameter(54, "Class", "mb-3");
            content.AddComponentParameter(55, "HelperText", "Leer lassen, dann wird der Hostname angezeigt.");
            content.AddComponentParameter(56, "Value", _displayName);
            content.AddComponentParameter(57, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _displayName = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(59);
            content.AddComponentParameter(60, "Label", "Notiz");
            // Three lines make the note a multi-line input.
            content.AddComponentParameter(61, "Lines", 3);
            content.AddComponentParameter(62, "Variant", Variant.Outlined);
            content.AddComponentParameter(63, "HelperText", "Freitext, z. B. Standort oder Abteilung — wird bei der Suche mitgeprüft.");
            content.AddComponentParameter(64, "Value", _notes);
            content.AddComponentParameter(65, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _notes = value));
            content.CloseComponent();

            content.OpenComponent<MudSwitch<bool>>(67);
            content.AddComponentParameter(68, "Color", Color.Primary);
            content.AddComponentParameter(69, "Class", "mt-2");
            content.AddComponentParameter(70, "Label", "Fernwartung nur mit Zustimmung des Benutzers");
            // The switch only flips _requireRemoteConsent; this component does nothing with the
            // flag beyond passing it to OnSave.
            content.AddComponentParameter(71, "Value", _requireRemoteConsent);
            content.AddComponentParameter(72, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => _requireRemoteConsent = value));
            content.CloseComponent();

            content.OpenComponent<MudText>(74);
            content.AddComponentParameter(75, "Typo", Typo.caption);
            content.AddComponentParameter(76, "Style", "display:block;");
            content.AddComponentParameter(77, "Class", "ml-1 mb-2");
            content.AddAttribute(78, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(79,
                    "Vor dem Aufschalten erscheint am PC ein Dialog (60 Sekunden). Abgelehnt, keine " +
                    "Antwort oder niemand angemeldet = kein Zugriff. Braucht Agent 0.12.0 oder neuer.")));
            content.CloseComponent();
        }));

        builder.AddAttribute(80, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(81);
            // Cancel sets _open directly instead of calling Close; the callback's re-render of
            // this component pushes Visible = false to the dialog.
            actions.AddComponentParameter(82, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            actions.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, "Abbrechen")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(86);
            actions.AddComponentParameter(87, "Variant", Variant.Filled);
            actions.AddComponentParameter(88, "Color", Color.Primary);
            // Busy comes from the parent, so the button is disabled only while the parent sets it,
            // for example around its OnSave handling.
            actions.AddComponentParameter(89, "Disabled", Busy);
            actions.AddComponentParameter(90, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(91, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(92, "Speichern")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    /// <summary>
    /// Packs the current fields into one result, with the display name before the owner in
    /// constructor order, and returns the parent's OnSave task. _open is not touched here, so the
    /// dialog stays visible after saving until Close is called or the dialog is hidden some other
    /// way.
    /// </summary>
    private Task SaveAsync() =>
        OnSave.InvokeAsync(new DeviceEditResult(_deviceId, _displayName, _owner, _notes, _kind, _requireRemoteConsent));
}
