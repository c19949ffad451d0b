/*
 * Registers the analysis service with the dependency injection container as scoped, so each scope
 * gets one instance, and returns the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using ScheduleAnalysis.Application;
using ScheduleAnalysis.Contracts;

namespace ScheduleAnalysis.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddScheduleAnalysis(this IServiceCollection services)
    {
        services.AddScoped<IScheduleAnalysisService, ScheduleAnalysisService>();
        return services;
    }
}
