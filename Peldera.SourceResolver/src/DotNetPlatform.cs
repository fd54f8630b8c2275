// ReSharper disable InconsistentNaming
namespace Peldera.SourceResolver
{
    /// <summary>
    /// Target .NET frameworks in three runs: .NET Framework plus .NET 5 and 6, then .NET Core, then
    /// .NET Standard. Values are implicit, so inserting a member shifts every later value.
    /// </summary>
    public enum DotNetPlatform
    {
        /// <summary>
        /// As the first member it takes value zero, the default for an unset field.
        /// </summary>
        Unknown,

        Net11,
        Net20,
        Net35,
        Net40,
        Net403,
        Net45,
        Net451,
        Net452,
        Net46,
        Net461,
        Net462,
        Net47,
        Net471,
        Net472,
        Net48,
        Net50,
        Net60,

        NetCoreApp10,
        NetCoreApp11,
        NetCoreApp20,
        NetCoreApp21,
        NetCoreApp22,
        NetCoreApp30,
        NetCoreApp31,

        NetStandard10,
        NetStandard11,
        NetStandard12,
        NetStandard13,
        NetStandard14,
        NetStandard15,
        NetStandard16,
        NetStandard20,
        NetStandard21,
    }
}
