using System.Windows;
using System.Windows.Controls;

namespace IscsiMate;

/// <summary>
/// A PasswordBox whose password can be bound; PasswordBox.Password itself is not a dependency
/// property.
/// </summary>
public partial class BindablePasswordBox : UserControl
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(BindablePasswordBox),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnPasswordPropertyChanged));

    public BindablePasswordBox()
    {
        InitializeComponent();
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public void FocusInput() => Input.Focus();

    private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var box = (BindablePasswordBox)sender;
        // Setting the box only when it differs keeps the caret where the user is typing.
        var value = e.NewValue as string ?? string.Empty;
        if (box.Input.Password != value) box.Input.Password = value;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e) => Password = Input.Password;
}
