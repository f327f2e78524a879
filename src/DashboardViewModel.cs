/*
 * Immutable set of texts, colour, action and device rows that MainForm.Render copies into its
 * labels, action button and device grid in one pass. Every value is fixed by the constructor, and
 * the private setters keep outside code from changing a model after it is rendered, so a changed
 * screen means building a new model.
 */
using System.Collections.Generic;
using System.Drawing;

namespace UsbReadOnlyGuard;

internal sealed class DashboardViewModel
{
    internal DashboardViewModel(
        string title,
        string detail,
        Color stateColor,
        string actionText,
        bool actionEnabled,
        DashboardActionKind actionKind,
        IList<DashboardDeviceRow> devices,
        string technicalDetail,
        string officialPolicySummary,
        string compatibilityPolicySummary,
        string deviceSummary,
        string lastChecked)
    {
        Title = title;
        Detail = detail;
        StateColor = stateColor;
        ActionText = actionText;
        ActionEnabled = actionEnabled;
        ActionKind = actionKind;
        // A null device list becomes an empty list, so Render can loop over Devices without a null
        // check.
        Devices = devices ?? new List<DashboardDeviceRow>();
        TechnicalDetail = technicalDetail;
        OfficialPolicySummary = officialPolicySummary;
        CompatibilityPolicySummary = compatibilityPolicySummary;
        DeviceSummary = deviceSummary;
        LastChecked = lastChecked;
    }

    public string Title { get; private set; }
    public string Detail { get; private set; }
    public Color StateColor { get; private set; }
    public string ActionText { get; private set; }
    /// <summary>
    /// ActionEnabled enables the action button only together with a free interaction guard.
    /// </summary>
    public bool ActionEnabled { get; private set; }
    public DashboardActionKind ActionKind { get; private set; }
    public IList<DashboardDeviceRow> Devices { get; private set; }
    public string TechnicalDetail { get; private set; }
    public string OfficialPolicySummary { get; private set; }
    public string CompatibilityPolicySummary { get; private set; }
    public string DeviceSummary { get; private set; }
    public string LastChecked { get; private set; }
}
