/*
 * Base class that raises PropertyChanged for bound view models, plus Fr, a static helper holding
 * the fr-FR culture, a fixed palette of frozen avatar brushes, and formatters for day labels and
 * initials.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Cytevio.Client;

/// <summary>
/// Base commune des objets observables affichés par les pages : tout objet affiché en
/// binding WPF doit notifier lui-même ses changements.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When called from a property setter without an argument, the compiler passes that property's
    /// name; derived properties pass their name explicitly.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Set in one call: store and notify only if the value has really changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false and raise nothing, and callers use the result to decide
        // whether dependent properties should be announced.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>Formats français (jours et heures) + utilitaires d'avatar, partagés par les ViewModels.</summary>
internal static class Fr
{
    public static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Eight colours, created once and shared by every view model.
    /// </summary>
    private static readonly Brush[] Palette =
    [
        Freeze("#2563EB"), Freeze("#DB2777"), Freeze("#059669"), Freeze("#D97706"),
        Freeze("#7C3AED"), Freeze("#0891B2"), Freeze("#DC2626"), Freeze("#4D7C0F"),
    ];

    /// <summary>Crée un pinceau à partir d'une couleur hexadécimale et le gèle.</summary>
    private static Brush Freeze(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // A frozen brush cannot be modified and can be used from any thread, which lets these
        // static instances be shared.
        brush.Freeze();
        return brush;
    }

    public static string Day(DateTime d)
    {
        var today = DateTime.Today;
        if (d.Date == today) return "Aujourd'hui";
        if (d.Date == today.AddDays(-1)) return "Hier";
        // French day and month names come out in lowercase, so the first letter is capitalised on
        // the next line.
        var s = d.ToString("dddd d MMMM", Culture);
        return char.ToUpper(s[0], Culture) + s[1..];
    }

    /// <summary>Couleur d'avatar stable par utilisateur (même couleur partout).</summary>
    public static Brush ColorFor(long userId) => Palette[Math.Abs(userId) % Palette.Length];

    public static string Initials(string name)
    {
        // Empty or all-space names give "?". A single word gives its first two letters in
        // uppercase, so "ab" becomes "AB". Two or more words give the first letters of the first
        // and last words, so "ab cd ef" becomes "AE".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpper(Culture),
            _ => $"{char.ToUpper(parts[0][0], Culture)}{char.ToUpper(parts[^1][0], Culture)}",
        };
    }
}
