using Microsoft.Win32;
using System;

namespace MySystem
{
    enum FrameworkType
    {
        FULL,
        CLIENT
    }

    /// <summary>
    /// One installed .NET Framework version as read from the registry.
    /// </summary>
    struct FrameworkStruct
    {
        public String Version;              // v3.0, v3.5, v4
        /// <summary>
        /// Numeric form of Version, so versions can be compared as numbers.
        /// </summary>
        public Double VersionValue;         // 3.0, 3.5, 4.0
        public String VersionStr;           // Value of Install/Version
        public Int32 Installed;             // Value of Install
        public Int32 SP;                    // optional
        public FrameworkType Type;          // 0 - FULL, 1 - CLIENT
    }

}
