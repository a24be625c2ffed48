using System.Windows;

namespace SeldaNex;

// Sostituzione drop-in di System.Windows.MessageBox: testo e titolo di ogni avviso/conferma
// passano per Loc.T, senza dover modificare ogni chiamata.
public static class MessageBox
{
    /// <summary>
    /// Every overload runs both text and caption through Loc.T, except this one, whose caption is
    /// always the fixed untranslated "SeldaNex".
    /// </summary>
    public static MessageBoxResult Show(string text) => System.Windows.MessageBox.Show(Loc.T(text), "SeldaNex");
    public static MessageBoxResult Show(string text, string caption) => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption));
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton b) => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption), b);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton b, MessageBoxImage i) => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption), b, i);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton b, MessageBoxImage i, MessageBoxResult def) => System.Windows.MessageBox.Show(Loc.T(text), Loc.T(caption), b, i, def);
    /// <summary>
    /// The owner overloads keep the dialog modal to that window. Unlike the overloads without an
    /// owner, none of them takes a default result.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text) => System.Windows.MessageBox.Show(owner, Loc.T(text));
    public static MessageBoxResult Show(Window owner, string text, string caption) => System.Windows.MessageBox.Show(owner, Loc.T(text), Loc.T(caption));
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton b) => System.Windows.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), b);
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton b, MessageBoxImage i) => System.Windows.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), b, i);
}
