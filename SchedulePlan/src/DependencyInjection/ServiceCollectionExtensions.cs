using MediatR.NotificationPublishers;
using Microsoft.Extensions.DependencyInjection;
using SchedulePlan.Application;
using SchedulePlan.Contracts;

namespace SchedulePlan.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SchedulePlan schedule-input capability: MediatR handlers and the scoped
    /// schedule import service.
    /// </summary>
    public static IServiceCollection AddSchedulePlan(this IServiceCollection services)
    {
        services.AddMediatR(config =>
        {
            config.RegisterServicesFromAssembly(typeof(ScheduleOpenedEvent).Assembly);
            // Notification handlers run concurrently and are awaited together, so they must not
            // depend on each other's order.
            config.NotificationPublisher = new TaskWhenAllPublisher();
        });

        services.AddScoped<IScheduleImportService, ScheduleImportService>();
        return services;
    }
}
