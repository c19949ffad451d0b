using System;
using PrineRel.CommonUi.Abstractions;
using PrineRel.CommonUi.Core;
using PrineRel.CommonUi.Desktop;
using PrineRel.CommonUi.Wpf.Services;
using PrineRel.CommonUi.Wpf.Views;
using Microsoft.Extensions.DependencyInjection;

namespace PrineRel.CommonUi.Wpf.DI;

/// <summary>
/// The host's single declaration of the shared UI seams. A host calls this once with
/// its own <see cref="AboutContent"/>; it can then resolve a ready
/// <see cref="AboutWindow"/> / <see cref="DonateWindow"/> instead of constructing one.
/// Asset URIs derive from this assembly's own name (<see cref="WpfResourceUriProvider"/>).
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shared WPF UI seams and windows.
    /// </summary>
    /// <param name="content">The host's fixed About content (name, version, author,
    /// contacts, application description).</param>
    /// <remarks>
    /// The clipboard and launcher adapters are registered here too, so a host never
    /// wires its own copies of those edges.
    /// </remarks>
    public static IServiceCollection AddPrineRelCommonUiWpf(
        this IServiceCollection services,
        AboutContent content)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(content);

        // The given instance is registered as a singleton, so every About view model resolved from
        // this container shares the same content object.
        services.AddSingleton(content);
        // These registrations use Add rather than TryAdd, so calling this twice leaves duplicate
        // registrations and the last one wins for single resolves.
        services.AddSingleton<IResourceUriProvider, WpfResourceUriProvider>();
        services.AddSingleton<IClipboardWriter, WpfClipboardWriter>();
        services.AddSingleton<IUriLauncher, DesktopUriLauncher>();
        // The catalog is built lazily on first resolve, from the registered URI provider, and then
        // shared.
        services.AddSingleton(provider =>
            DonationCatalog.Create(provider.GetRequiredService<IResourceUriProvider>()));
        // The view models and windows are transient, so each resolve yields a new window with its
        // own model; a closed WPF window cannot be shown again.
        services.AddTransient<AboutViewModel>();
        services.AddTransient<DonateViewModel>();
        services.AddTransient<AboutWindow>();
        services.AddTransient<DonateWindow>();
        return services;
    }
}
