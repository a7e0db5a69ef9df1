/*
 * Holds the fixed brushes the feedback dialog draws with; each is an immutable solid brush built
 * once, when the class is first used, and shared by every control that reads it, so changing a
 * value here recolours every place that uses it.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Nebula.Gui;

/// <summary>The dark palette of the feedback dialog.</summary>
public static class DialogStyle
{
    public static readonly IBrush Bg = new ImmutableSolidColorBrush(0xFF1E1F24);
    public static readonly IBrush Surface2 = new ImmutableSolidColorBrush(0xFF2B2D34);
    public static readonly IBrush Border = new ImmutableSolidColorBrush(0xFF43464F);
    public static readonly IBrush Text = new ImmutableSolidColorBrush(0xFFE8E9ED);
    public static readonly IBrush Muted = new ImmutableSolidColorBrush(0xFF9A9DA8);
    public static readonly IBrush Danger = new ImmutableSolidColorBrush(0xFFF0616D);
    public static readonly IBrush Success = new ImmutableSolidColorBrush(0xFF5CC98A);
    public static readonly IBrush Warn = new ImmutableSolidColorBrush(0xFFF2B84B);
}
