/*
 * Shows a searchable list of commands supplied by the owner window. Typing filters titles by
 * case-insensitive substring, and the arrow keys move the selection with wrap-around. Enter or a
 * double-click closes the palette and then runs the selected command's action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syrenex;

public sealed record PaletteCommand(string Title, string Group, Action Run);

public partial class CommandPaletteWindow : Window
{
    private readonly List<PaletteCommand> _all;

    public CommandPaletteWindow(Window owner, IEnumerable<PaletteCommand> commands)
    {
        InitializeComponent();
        Owner = owner;
        _all = commands.ToList();
        Filter("");
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Filter(SearchBox.Text);

    private void Filter(string term)
    {
        term = term.Trim();
        // A blank term shows the full list. After each filter the first item is selected, so Enter
        // acts on the top match.
        ResultsList.ItemsSource = string.IsNullOrEmpty(term)
            ? _all
            : _all.Where(c => c.Title.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ResultsList.Items.Count > 0)
        {
            ResultsList.SelectedIndex = 0;
        }
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            case Key.Enter:
                RunSelected();
                break;
            case Key.Down:
                Move(1);
                // Up and Down are marked handled so they are not also processed by the search box.
                // Escape and Enter are not marked.
                e.Handled = true;
                break;
            case Key.Up:
                Move(-1);
                e.Handled = true;
                break;
        }
    }

    private void Move(int delta)
    {
        int count = ResultsList.Items.Count;
        if (count == 0)
        {
            return;
        }

        // Adding count before the modulo keeps the index non-negative: with 5 items, Up from 0
        // gives (0-1+5)%5 = 4, and Down from 4 gives 0.
        ResultsList.SelectedIndex = (ResultsList.SelectedIndex + delta + count) % count;
        ResultsList.ScrollIntoView(ResultsList.SelectedItem);
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => RunSelected();

    private void RunSelected()
    {
        if (ResultsList.SelectedItem is PaletteCommand cmd)
        {
            Close();
            Dispatcher.BeginInvoke(cmd.Run); // after the palette window closes
        }
    }
}
