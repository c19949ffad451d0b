using Microsoft.Extensions.DependencyInjection;
using ScheduleVisualization.Application;
using ScheduleVisualization.Contracts;

namespace ScheduleVisualization.DependencyInjection;

/// <summary>
/// Registration helper for hosts that compose the full
/// planning UI pipeline.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddScheduleVisualization(this IServiceCollection services)
    {
        // Scoped, so each scope shares one service instance.
        services.AddScoped<IVisualizationService, VisualizationService>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
