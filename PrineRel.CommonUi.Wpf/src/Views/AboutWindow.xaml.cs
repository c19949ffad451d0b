using System;
using System.Windows;
using System.Windows.Input;
using PrineRel.CommonUi.Core;

namespace PrineRel.CommonUi.Wpf.Views;

/// <summary>
/// The WPF shell for the shared About window. All decisions live in the
/// platform-free <see cref="AboutViewModel"/>; this window only marks up and routes
/// a click back to the model.
/// </summary>
public partial class AboutWindow : Window
{
    private readonly AboutViewModel _viewModel;

    /// <param name="viewModel">The shared window state, built over the app's content.</param>
    public AboutWindow(AboutViewModel viewModel)
    {
        // The check runs before InitializeComponent, so a null model throws before any markup
        // loads.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        _viewModel = viewModel;
        Title = _viewModel.WindowTitle;
        ProductLabel.Text = _viewModel.ProductName;
        VersionLabel.Text = $"版本 {_viewModel.VersionText}";
        DescriptionLabel.Text = _viewModel.Description;
        AuthorNameLabel.Text = _viewModel.Author.Name;
        ContactList.ItemsSource = _viewModel.Contacts;
        AiDevLabel.Text = _viewModel.AiDevText;
        // The icon resource must be an absolute URI; a relative string makes the Uri constructor
        // throw here, during construction.
        AiDevIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
            new Uri(_viewModel.AiDevIconResource, UriKind.Absolute));
    }

    /// <summary>A contact row click: route it to the model, which runs the right action.</summary>
    internal void Contact_Click(object sender, MouseButtonEventArgs e)
    {
        // Each template row's DataContext is its item from Contacts, so clicks on anything but a
        // ContactRow are ignored.
        if (sender is FrameworkElement element && element.DataContext is ContactRow row)
        {
            _viewModel.Invoke(row);
        }
    }

    /// <summary>Closes the window.</summary>
    internal void Close_Click(object sender, RoutedEventArgs e) => Close();
}
