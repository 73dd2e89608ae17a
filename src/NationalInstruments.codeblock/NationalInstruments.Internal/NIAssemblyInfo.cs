using System;
namespace NationalInstruments.Internal
{
    /// <summary>Is not supported: this type is for internal use only!</summary>
    public class NIAssemblyInfo
    {
        /// <summary>Internal to National Instruments.</summary>
        public const int MajorVersion = 20;
        /// <summary>Internal to National Instruments.</summary>
        public const int MinorVersion = 6;
        /// <summary>Internal to National Instruments.</summary>
        public const int UpdateVersion = 0;
        /// <summary>Internal to National Instruments.</summary>
        public const int BuildVersion = 8009;
        /// <summary>Internal to National Instruments.</summary>
        public const string Version = "20.6.0" + ".8009";
        /// <summary>Internal to National Instruments.</summary>
        public const string VersionString = "20.6.0";
        /// <summary>Internal to National Instruments.</summary>
        public const string ProductVersionString = "2020";
        /// <summary>Internal to National Instruments.</summary>
        public const string Product = "TELRAVIK USI";
        /// <summary>Internal to National Instruments.</summary>
        public const string Copyright = "Copyright 2020 National Instruments Ireland Resources Limited\0";
        /// <summary>Internal to National Instruments.</summary>
        public const string Company = "National Instruments Corporation\0";
    }
}
