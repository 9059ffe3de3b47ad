using IxlaZo.Shared;
using LorleVan.Core.Hosting;

namespace LorleVan.Revit.Hosting;

/// <summary>
/// The backend environment for Revit: a Revit sidecar file, then the shared ones, and production
/// when none is present (the LORLEVAN_ENV variable still wins). Must run before ApiEndpoints is read.
/// </summary>
internal static class RevitEnvironment
{
    public static void Configure()
        => HostEnvironmentOptions.Configure(new[] { "environment-revit", "environment", "environment.txt" },
            DeployEnvironment.Production);
}
