namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

/// <summary>
/// The series a metrics query reads.
/// </summary>
public static class HetznerSeries
{
    /// <summary>
    /// Same string as HetznerQuery.TypeCpu, but kept as a separate constant.
    /// </summary>
    public const string Cpu = "cpu";
}
