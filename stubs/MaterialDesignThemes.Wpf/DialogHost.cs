// Replacement for MaterialDesignThemes (not served): a DialogHost that shows a dialog over its own content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Shows its Content; Show lays the dialog content (rendered through DataTemplates) over it on a
/// dimmed layer until CloseDialogCommand or Close ends it with a result.
/// </summary>
public class DialogHost : ContentControl
{
    public static readonly DependencyProperty IdentifierProperty =
        DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

    public static readonly DependencyProperty DialogContentProperty =
        DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost));

    /// <summary>
    /// The CommandParameter is the result the dialog is closed with.
    /// </summary>
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    private static readonly List<DialogHost> loadedHosts = new();
    private TaskCompletionSource<object?>? pending;

    static DialogHost()
    {
        // The template is fixed: a grid with the content, a half-transparent black layer shown
        // while IsOpen is true, and a centred white card holding the dialog content. It has none
        // of the themed styles or animations of the library's DialogHost.
        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var layer = new FrameworkElementFactory(typeof(Border));
        layer.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
        layer.SetBinding(VisibilityProperty, new Binding(nameof(IsOpen))
        {
            RelativeSource = RelativeSource.TemplatedParent,
            Converter = new BooleanToVisibilityConverter()
        });
        var card = new FrameworkElementFactory(typeof(Border));
        card.SetValue(Border.BackgroundProperty, Brushes.White);
        card.SetValue(Border.PaddingProperty, new Thickness(16));
        card.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        card.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
        dialog.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { RelativeSource = RelativeSource.TemplatedParent });
        card.AppendChild(dialog);
        layer.AppendChild(card);
        root.AppendChild(layer);
        TemplateProperty.OverrideMetadata(typeof(DialogHost),
            new FrameworkPropertyMetadata(new ControlTemplate(typeof(DialogHost)) { VisualTree = root }));
    }

    public DialogHost()
    {
        this.Loaded += (_, _) => { if (!loadedHosts.Contains(this)) loadedHosts.Add(this); };
        this.Unloaded += (_, _) => loadedHosts.Remove(this);
        this.CommandBindings.Add(new CommandBinding(CloseDialogCommand,
            (_, e) => this.CloseDialog(e.Parameter), (_, e) => e.CanExecute = this.IsOpen));
    }

    public object Identifier
    {
        get => this.GetValue(IdentifierProperty);
        set => this.SetValue(IdentifierProperty, value);
    }

    public object? DialogContent
    {
        get => this.GetValue(DialogContentProperty);
        set => this.SetValue(DialogContentProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)this.GetValue(IsOpenProperty);
        // IsOpen can only be changed by Show and closing here. In the library it is a public
        // read-write property that can also open or close the dialog, for example through a
        // binding.
        private set => this.SetValue(IsOpenProperty, value);
    }

    /// <summary>
    /// Completes with the value the dialog is closed with. Fails when no loaded host has the
    /// identifier, or when that host already shows a dialog.
    /// </summary>
    public static async Task<object?> Show(object content, object dialogIdentifier)
    {
        var host = Find(dialogIdentifier);
        if (host.IsOpen)
            throw new InvalidOperationException($"DialogHost '{dialogIdentifier}' is already open.");
        host.pending = new TaskCompletionSource<object?>();
        host.DialogContent = content;
        host.IsOpen = true;
        return await host.pending.Task;
    }

    public static void Close(object dialogIdentifier, object? parameter) => Find(dialogIdentifier).CloseDialog(parameter);

    private static DialogHost Find(object dialogIdentifier) =>
        loadedHosts.SingleOrDefault(h => Equals(h.Identifier, dialogIdentifier))
        ?? throw new InvalidOperationException($"No loaded DialogHost has the identifier '{dialogIdentifier}'.");

    private void CloseDialog(object? parameter)
    {
        if (!this.IsOpen) return;
        this.IsOpen = false;
        this.DialogContent = null;
        var completion = this.pending;
        this.pending = null;
        completion?.SetResult(parameter);
    }
}
