namespace Peldera.SourceResolver
{
    /// <summary>
    /// Describes the type of the Licencse,
    /// used to identify the license from the resolved artifacts.
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// Values are implicit from Mit = 0 onward, 0 to 79 here. Inserting a member mid-list
        /// renumbers every later member and shifts any stored numeric values. New licenses belong
        /// at the end, just above Unidentified.
        /// </summary>
        Mit = 0,
        Apache20,
        MsPl,
        Bsd3,
        Bsd2,
        GplUnknown,
        Gpl20,
        Gpl30,
        LgplUnknown,
        Lgpl30,
        Lgpl20,
        Lgpl21,
        Unlicense,
        Isc,
        AgplUnknown,
        Agpl30,
        Bsl10,
        Ncsa,
        CpolUnknown,
        Cpol10,
        Wtfpl10,
        Wtfpl20,
        Wtfpl30,
        EplUnknown,
        Epl10,
        Epl20,
        MsRl,
        Zlib,
        Cc0,
        CcBy10,
        CcBy20,
        CcBy25,
        CcBy30,
        CcBy40,
        CcBySa20,
        CcBySa25,
        CcBySa30,
        CcBySa40,
        CcByNd30,
        CcByNd40,
        CcByNc30,
        CcByNc40,
        CcByNcSa30,
        CcByNcSa40,
        CcByNcNd30,
        CcByNcNd40,
        MplUnknown,
        Mpl10,
        Mpl11,
        Mpl20,
        MsDNetLibrary,
        ApacheUnknown,
        BsdUnknown,
        WtfplUnknown,
        Agpl10,
        MsUnknown,
        Cddl10,
        Apache11,
        OslUnknown,
        Osl30,
        CddlUnknown,
        Dom4J,
        Cpl10,
        CcPddl,
        Cc0V1Universal,
        Json,
        Afl21,
        ArtisticLicense20,
        Hsqldb,
        UnRar,
        Jdom,
        Icu,
        Plexus,
        Python20,
        Python27,
        OracleEarlyAdopter,
        OracleTechnologyNetwork,
        PaypalSdk,
        Antlr,
        /// <summary>
        /// Unidentified is pinned at 512, so appending licenses does not move it, as long as fewer
        /// than 512 regular values exist.
        /// </summary>
        DotMemoryUnit,

        // This is the last license of the enum.
        // This is not the part of the list of licenses - it's a helper member.
        Unidentified = 512
    }
}
