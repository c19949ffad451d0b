using System;
using System.Windows;
using System.Windows.Controls;
using PrineRel.CommonUi.Abstractions;
using PrineRel.CommonUi.Core;

namespace PrineRel.CommonUi.Wpf.Views;

/// <summary>
/// The WPF shell for the shared donation picker window. All decisions — the tiers,
/// the selected figure, the QR resources — live in the platform-free
/// <see cref="DonateViewModel"/>; this window only marks up, renders the tier list,
/// and keeps the display in sync as the selection changes.
/// </summary>
public partial class DonateWindow : Window
{
    private readonly DonateViewModel _viewModel;

    /// <param name="viewModel">The shared window state, built over the donation catalog.</param>
    public DonateWindow(DonateViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        _viewModel = viewModel;
        // The window subscribes to PropertyChanged below and never unsubscribes, so the view
        // model's event holds a reference to this window.
        DataContext = viewModel;
        TierList.ItemsSource = _viewModel.Tiers;
        SyncFromViewModel();
        // Every property change re-syncs the whole display, including reloading both QR images.
        _viewModel.PropertyChanged += (_, _) => SyncFromViewModel();
    }

    /// <summary>A tier selection change: route it to the model.</summary>
    private void Tier_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection arrives as null and is passed on to the model unchanged.
        _viewModel.SelectedTier = TierList.SelectedItem as DonationTier;
    }

    /// <summary>Reflects the selected tier and its QR codes onto the display controls.</summary>
    private void SyncFromViewModel()
    {
        // Writing SelectedItem back can raise SelectionChanged again; the loop settles only when
        // the model raises no change for an equal value.
        TierList.SelectedItem = _viewModel.SelectedTier;
        PromptLabel.Text = _viewModel.PromptText;
        WechatQr.Source = LoadQrCode(_viewModel.WechatQrResource);
        AlipayQr.Source = LoadQrCode(_viewModel.AlipayQrResource);
    }

    /// <summary>
    /// Each call decodes a fresh image, so a selection change reloads both QR codes even when their
    /// URIs are unchanged.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadQrCode(string resourceUri) =>
        new(new Uri(resourceUri, UriKind.Absolute));

    /// <summary>Closes the window.</summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
