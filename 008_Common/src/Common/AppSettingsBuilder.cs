/*
 * Registers exactly one AppSettings singleton. It prefers the instance read back from the settings
 * file and otherwise lets the container construct a fresh one.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Common
{
    public static class AppSettingsBuilder
    {
        public static IServiceCollection AddApplicationSettings(this IServiceCollection services)
        {
            if (AppSettings.FileExists())
            {
                try
                {
                    // FromFile returns null when the file is empty or its read fails. A null
                    // result, like an exception here, falls through to the container-built
                    // instance registered below.
                    var appSettings = AppSettings.FromFile();
                    if (appSettings != null)
                    {
                        services.AddSingleton(appSettings);
                        return services;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            services.AddSingleton<AppSettings>();
            return services;
        }
    }
}
