namespace FabStationExportDomain.Models
{
    /// <summary>The domain's models: IExportService imports this namespace, and no model in it is used yet.</summary>
    internal static class Models { }
}
