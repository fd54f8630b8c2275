namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    /// <summary>
    /// Describes the content type to be exported in the report
    /// </summary>
    public enum ReportContent
    {
        /// <summary>
        /// All has the value zero, so it is the default when no content is given.
        /// </summary>
        All = 0,
        Packages,
        Vulnerabilities,
        Licenses
    }
}
