namespace Zensaren.Drawing.Views;

/// <summary>How a view is drawn: its kind (plan, section, elevation, ...) and frame; whether it cuts
/// at its frame's plane and how deep it sees below (or beyond) it; how far a plan sees overhead and
/// whether it looks up; whether hidden lines draw; the window a section keeps (across and up); and
/// how far below a plan's cut a part turns from seen to beyond.</summary>
public sealed record ViewSpec(string Kind, ViewFrame Frame, bool Cut, double Below, double Above = 0, bool Up = false, bool Hidden = false,
    (double Min, double Max)? Span = null, (double Min, double Max)? Rise = null, double? BeyondFrom = null);
